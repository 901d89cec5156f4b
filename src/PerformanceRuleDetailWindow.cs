/*
 * Edits one performance-scoring strategy: a header block, ladder or non-ladder with one shown at a
 * time, and a table of detail rows whose last row is treated as the default rule. Score type,
 * order type, ladder type and the goods-ladder flag pick the query and row template that fill
 * #rule_detail_list. Clicking a row cell opens one right-hand panel, bound to that row by rec_id,
 * with rightDivType naming it; OnClickLeftDetailDiv later writes the panel back into the row and
 * the modify* dictionaries. The formula panel edits token divs around a caret. OnClickSaveDetail
 * sends header, row changes, deletions and priorities in one insert or modify call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// The window loads its layout from the named view, and every Q selector and Bind attribute
    /// below refers to ids in that markup; the generic argument supplies args, whose ruleId,
    /// scoreType, orderType, employeeType, isGoodsLadder and status drive OnLoad and
    /// DbBindRuleDetailList.
    /// </summary>
    [WindowAttribute(View = "setting/strategy/performance/performance_rule_detail.html", Title = "绩效策略明细"
        , Width = 950, Height = 600, Style = Style.WS_TABSTOP)]
    class PerformanceRuleDetailWindow : BaseWindow<PerformanceRuleDetailParams>
    {

        /// <summary>
        /// Score type values as they appear in the option values of both #score_type selects; ORDER
        /// and PICKLIST share the non-ladder header block, while LADDER switches to the ladder
        /// header block.
        /// </summary>
        public const byte SCORE_TYPE_ORDER = 1;
        public const byte SCORE_TYPE_PICKLIST = 2;
        /// <summary>
        /// Ladder scoring is the only score type that consults #ladder_type, #ladder_condition and
        /// #is_goods_ladder when the detail table is chosen.
        /// </summary>
        public const byte SCORE_TYPE_LADDER = 3;//阶梯

        /// <summary>
        /// Order type values read from #order_type; STOCKOUT shows the stockout employee select and
        /// all score types, SUPPLY shows the supply employee select and leaves only order scoring
        /// visible.
        /// </summary>
        public const byte ORDER_TYPE_STOCKOUT = 1;
        public const byte ORDER_TYPE_SUPPLY = 2;

        /// <summary>
        /// Ladder type values read from #ladder_type; ALLDAY picks the trade ladder table, PICKLIST
        /// picks one of the two picklist ladder tables depending on the goods-ladder flag.
        /// </summary>
        public const byte LADDER_TYPE_ALLDAY = 1;
        public const byte LADDER_TYPE_PICKLIST = 2;

        /// <summary>
        /// Values kept in rightDivType naming which right-hand panel is bound to a row, so
        /// OnClickLeftDetailDiv and DisableEnableOptions know which panel to read or adjust.
        /// </summary>
        public const byte TRADE_CONTION_TYPE = 1;
        public const byte SCORE_FORMULA_TYPE = 2;
        public const byte PICKLIST_CONTION_TYPE = 3;
        public const byte GOODS_CONTION_TYPE = 4;
        /// <summary>
        /// LADDER_REGION_TYPE is the only panel kind that stores a plain string instead of a
        /// condition dictionary, in modifyLadderRegionList.
        /// </summary>
        public const byte LADDER_REGION_TYPE = 5;
        public const byte SUPPLY_TRADE_CONTION_TYPE = 6;
        public const byte PICKLIST_GOODS_LADDER_CONTION_TYPE = 7;

        /// <summary>
        /// Ladder condition values compared with #ladder_condition; GetLadderUnitName maps each to
        /// a unit label, and GOODS_NUM together with a picklist ladder is what makes the
        /// goods-ladder checkbox visible.
        /// </summary>
        public const byte LADDER_CONDITION_ORDER_NUM = 1;
        public const byte LADDER_CONDITION_GOODS_SPECIES_NUM = 2;
        public const byte LADDER_CONDITION_GOODS_NUM = 3;
        public const byte LADDER_CONDITION_GOODS_WEIGHT = 4;
        public const byte LADDER_CONDITION_TOTAL_AMOUNT = 5;

        /// <summary>
        /// Style kinds passed to DynamicModifyRightDivStyle; the ladder kind pushes the right-hand
        /// panels further down.
        /// </summary>
        public const byte NON_LADDER_TYPE_RIGHT_STYLE = 1;
        public const byte LADDER_TYPE_RIGHT_STYLE = 2;

        /// <summary>
        /// Employee type values; they are compared with currentEmployeeType to pick formula field
        /// lists and with args.employeeType when a stored rule is loaded.
        /// </summary>
        public const byte EMPLOYEE_TYPE_PICKER = 1;
        public const byte EMPLOYEE_TYPE_EXAMINER = 2;
        public const byte EMPLOYEE_TYPE_PACKER = 3;
        /// <summary>
        /// The supply employee is set by ChangeOrderType whenever supply orders are chosen, and
        /// selects the supply order table in DbBindRuleDetailList.
        /// </summary>
        public const byte EMPLOYEE_TYPE_SUPPLYER = 4;

        /// <summary>
        /// Method id passed through Element.Call in OnContainerChar, together with a selection from
        /// 0 to uint.MaxValue, to select the whole text of a newly inserted str or num token.
        /// </summary>
        private const uint TEXT_EDIT_SET_SELECTION = 4;

        /// <summary>
        /// Palette of token templates; GetElement looks up a div by its v attribute here and clones
        /// it, so every token a formula may contain needs a matching div under this element.
        /// </summary>
        [Bind("#elements")]
        private Element elements;

        /// <summary>
        /// Strip of formula tokens currently being edited; its child divs with a v attribute are
        /// serialized into the formula string by OnClickLeftDetailDiv.
        /// </summary>
        [Bind("#container")]
        private Element container;

        /// <summary>
        /// Insertion point inside the container; new tokens are inserted at caret.Index, which
        /// places them just before the caret and pushes it one slot right.
        /// </summary>
        [Bind("#caret")]
        private Element caret;

        //当前选择的员工角色
        public int currentEmployeeType = EMPLOYEE_TYPE_PICKER;

        //当前选择的公式定义
        private int rightDivType = NON_LADDER_TYPE_RIGHT_STYLE;

        //选择的计分方式类型
        private int lastScoreType = SCORE_TYPE_ORDER;

        /// <summary>
        /// Text written into the condition cells of the last row, the default rule, so those cells
        /// show that it cannot be edited.
        /// </summary>
        private string defaultRuleDisplay = "兜底策略明细不允许操作";

        /// <summary>
        /// Names restored, in this order, when a row's stored trade conditions are loaded into the
        /// trade panel; stored keys missing from this list are not shown.
        /// </summary>
        private List<string> tradeOptionNames = new List<string>
        {
            "goods_total_weight", "goods_species_num", "goods_total_num", "goods_total_volume", "receivable",
            "trade_label", "pick_group", "detail_pick_group", "contain_spec", "warehouse_name",
            "original_goods_species_num", "original_goods_total_num"
        };

        /// <summary>
        /// Same role as tradeOptionNames for the supply order panel.
        /// </summary>
        private List<string> supplyTradeOptionNames = new List<string>
        {
            "goods_total_weight", "goods_species_num", "goods_total_num", "goods_total_volume", "supply_type", "warehouse_name"
        };

        /// <summary>
        /// Same role for the picklist panel; only these three names are restored from a row's
        /// picklist_options data.
        /// </summary>
        private List<string> picklistOptionNames = new List<string>
        {
            "pick_group", "detail_pick_group", "warehouse_name"
        };

        /// <summary>
        /// Same role for the picklist goods-ladder panel, which also reads the picklist_options
        /// data key of the row.
        /// </summary>
        private List<string> ladderPicklistGoodsnumOptionNames = new List<string>
        {
            "pick_group", "detail_pick_group", "goods_species_num", "goods_total_num"
        };

        /// <summary>
        /// Same role for the goods panel; selected_goods is restored through the spec button's
        /// value attribute rather than as plain text.
        /// </summary>
        private List<string> goodsOptionNames = new List<string>
        {
            "goods_weight", "goods_volume", "goods_label", "goods_brand", "selected_goods"
        };

        /// <summary>
        /// Positive rec ids of stored detail rows that were removed; only the modify call sends
        /// this list, since a new rule has no stored rows.
        /// </summary>
        private IList<int> deletedDetailRecIdList = new List<int>();
        /// <summary>
        /// Pending trade conditions per detail row id, replaced as a whole each time the trade
        /// panel is committed; negative ids stand for rows not yet saved.
        /// </summary>
        private IDictionary<int, object> modifyTradeOptionList = new Dictionary<int, object>();
        /// <summary>
        /// Pending supply conditions per row id, filled by OnClickLeftDetailDiv from the supply
        /// panel.
        /// </summary>
        private IDictionary<int, object> modifySupplyTradeOptionList = new Dictionary<int, object>();
        /// <summary>
        /// Pending score formulas per row id; each value is a dictionary with score_formula and
        /// display, or an empty dictionary when the row's formula cell was left blank at save time.
        /// </summary>
        private IDictionary<int, object> modifyScoreFormulaList = new Dictionary<int, object>();
        /// <summary>
        /// Pending picklist conditions per row id.
        /// </summary>
        private IDictionary<int, object> modifyPicklistOptionList = new Dictionary<int, object>();
        /// <summary>
        /// Pending picklist goods-ladder conditions per row id.
        /// </summary>
        private IDictionary<int, object> modifyPicklistGoodsLadderOptionList = new Dictionary<int, object>();
        /// <summary>
        /// Pending goods conditions per row id.
        /// </summary>
        private IDictionary<int, object> modifyGoodsOptionList = new Dictionary<int, object>();
        /// <summary>
        /// Pending ladder regions per row id, stored as "less-max=score" entries joined by commas,
        /// or an empty string when the region cell was blank at save time.
        /// </summary>
        private IDictionary<int, string> modifyLadderRegionList = new Dictionary<int, string>();

        protected override void OnLoad()
        {
            // Setup order matters: header blocks are shown and bound first, then the detail list
            // is bound, because DbBindRuleDetailList reads #ladder_type from the bound header.
            this.Maximize();
            // All right-hand panels start hidden; a panel only becomes visible when a row cell is
            // clicked.
            HiddenRightOptionsDiv(string.Empty);
            // A ruleId of 0 means a new rule; OnClickSaveDetail uses the same test to choose
            // insert over modify.
            int ruleId = args.ruleId;
            if (ruleId != 0)
            {
                currentEmployeeType = args.employeeType;
                int orderType = args.orderType;
                // Each header block holds both a stockout and a supply employee select; only the
                // one matching the stored order type stays visible, and save reads employee_type
                // from the visible one.
                if (orderType == ORDER_TYPE_STOCKOUT)
                {
                    Q("#ladder_rule_info #suppply_employee_type").SetStyleAttr("display", "none");
                    Q("#non_ladder_rule_info #suppply_employee_type").SetStyleAttr("display", "none");
                }
                else
                {
                    // Supply rules may only be scored per order, so the picklist and ladder
                    // options are hidden in both score selects.
                    Q("#ladder_rule_info #stockout_employee_type").SetStyleAttr("display", "none");
                    Q("#non_ladder_rule_info #stockout_employee_type").SetStyleAttr("display", "none");
                    Q(string.Format("#non_ladder_rule_info #score_type [value={0}]", SCORE_TYPE_PICKLIST)).
                        SetStyleAttr("display", "none");
                    Q(string.Format("#ladder_rule_info #score_type [value={0}]", SCORE_TYPE_PICKLIST)).
                        SetStyleAttr("display", "none");
                    Q(string.Format("#non_ladder_rule_info #score_type [value={0}]", SCORE_TYPE_LADDER)).
                        SetStyleAttr("display", "none");
                    Q(string.Format("#ladder_rule_info #score_type [value={0}]", SCORE_TYPE_LADDER)).
                        SetStyleAttr("display", "none");
                }
                if (orderType == ORDER_TYPE_STOCKOUT)
                {
                    // Adds or removes the picklist option in the score and ladder selects to match
                    // the stored employee type.
                    ChangeStockoutEmployeeType(currentEmployeeType);
                }
                lastScoreType = args.scoreType;
                // Order and picklist scoring share the non-ladder header, so only it is shown and
                // bound directly from the stored rule.
                if (lastScoreType == SCORE_TYPE_ORDER || lastScoreType == SCORE_TYPE_PICKLIST)
                {
                    Q("#ladder_rule_info").SetStyleAttr("display", "none");
                    Q("#non_ladder_rule_info").SetStyleAttr("display", "block");
                    Q("#non_ladder_rule_info").DbBind("setting.strategy.PerformanceStrategy.get", ruleId);
                }
                else
                {
                    Q("#ladder_rule_info").SetStyleAttr("display", "block");
                    Q("#non_ladder_rule_info").SetStyleAttr("display", "none");
                    // The ladder header is fetched as a Row instead of DbBind because algorithm_id
                    // and is_goods_ladder are set on controls the plain bind does not cover.
                    Row rule = DB.Row("setting.strategy.PerformanceStrategy.get", ruleId);
                    Q("#ladder_rule_info").Bind(rule);
                    int algorithmId = rule["algorithm_id"].ToInteger();
                    // A stored algorithm id of 0 is shown as 1, so one algorithm radio is always
                    // checked; for example 0 selects [name=algorithm_id][value=1].
                    algorithmId = algorithmId == 0 ? 1 : algorithmId;
                    Q(string.Format("[name=algorithm_id][value={0}]", algorithmId)).SetValue(true);
                    bool isGoodsLadder = rule["is_goods_ladder"].ToBool();
                    Q("#is_goods_ladder").SetValue(isGoodsLadder);
                    // The goods-ladder checkbox is shown only for ladder scoring with a picklist
                    // ladder type and the goods-number condition, the same test
                    // ChangeLadderConditione applies when the user changes these selects.
                    if (args.scoreType == SCORE_TYPE_LADDER
                        && Q("#ladder_rule_info #ladder_type").IntegerValue == LADDER_TYPE_PICKLIST
                        && Q("#ladder_rule_info #ladder_condition").IntegerValue == LADDER_CONDITION_GOODS_NUM)
                    {
                        Q("#is_goods_ladder").Parent.SetStyleAttr("display", "block");
                    }
                    else
                    {
                        Q("#is_goods_ladder").Parent.SetStyleAttr("display", "none");
                    }
                }
                // Binds the stored detail rows after the header, since the table choice reads the
                // header's ladder type.
                DbBindRuleDetailList(ruleId);
                // Status is written into both header blocks, so it survives a later switch between
                // ladder and non-ladder views.
                Q("#non_ladder_rule_info #is_open").SetValue(args.status);
                Q("#ladder_rule_info #is_open").SetValue(args.status);
            }
            else
            {
                // New rules start as picker rules with today's date in both headers and the
                // non-ladder header visible, since the ladder block is hidden here.
                currentEmployeeType = EMPLOYEE_TYPE_PICKER;
                DateTime now = Session.Now;
                string today = now.ToString("yyyy-MM-dd");
                // defval keeps today's date as the field's default value as well as its shown
                // value.
                Q("#non_ladder_rule_info [field='start_time']").SetValue(today).SetAttr("defval", today);
                Q("#ladder_rule_info [field='start_time']").SetValue(today).SetAttr("defval", today);
                Q("#ladder_rule_info").SetStyleAttr("display", "none");
                Q("#ladder_rule_info #suppply_employee_type").SetStyleAttr("display", "none");
                Q("#non_ladder_rule_info #suppply_employee_type").SetStyleAttr("display", "none");
                // Attaches an empty table for the default selections, then OnClickNewDetail adds a
                // first row; with only the header present, that row becomes the default rule.
                XCallRuleDetailList();
                OnClickNewDetail();
            }

            // Fills the advanced-mode field palette for the current employee and score type;
            // RedrawCustomFields rebuilds it later when the formula panel opens.
            Element customFields = Q("#custom_fields");
            List<FormulaField> fs = GetCustomFields();
            foreach (FormulaField element in fs)
            {
                Element div = new Element("div", element.Name);
                div.SetAttr("v", element.Field);
                div.SetAttr("title", element.Title);
                customFields.Append(div);
            }

            //默认常规模式
            Q("#simple_common").SetStyleAttr("display", "block");
            // The window opens in simple mode: shortcut list shown, operator and field palettes
            // hidden; mode 1 on #mode_setting is what OnClickModeSetting reads to know which mode
            // is on.
            Q("#common").SetStyleAttr("display", "none");
            Q("#custom_fields").SetStyleAttr("display", "none");
            Element mode = Q("#mode_setting");
            mode.SetAttr("mode", 1);
            mode.SetText("高级设置 >>");
        }

        //加载+刷新规则明细列表
        private void DbBindRuleDetailList(int recId)
        {
            // Loads the stored rows of an existing rule; unlike XCallRuleDetailList it takes score
            // type, goods-ladder flag and employee type from the window arguments, not from the
            // current selectors.
            int rightStyleType = NON_LADDER_TYPE_RIGHT_STYLE;
            int scoreType = args.scoreType;
            bool isGoodsLadder = args.isGoodsLadder;
            int employeeType = args.employeeType;
            int ladderType = LADDER_TYPE_ALLDAY;
            // The presence check uses the ladder-block selector, and the value is then read from
            // the first #ladder_type; ALLDAY is kept when the element is absent.
            if (Q("#ladder_rule_info #ladder_type") != null)
            {
                ladderType = Q("#ladder_type").GetValue().ToInteger();
            }
            //去掉默认值
            Q("#rule_detail_list").RemoveAttr("row_template");
            // Each branch binds a different query and sets the template matching its columns; for
            // example scoreType 3, ladderType 2 and isGoodsLadder true bind
            // getPickListGoodsLadderRuleList with the goods-ladder template and switch to ladder
            // panel offsets.
            if (scoreType == SCORE_TYPE_ORDER && employeeType == EMPLOYEE_TYPE_SUPPLYER)
            {
                Q("#rule_detail_list").DbBind("setting.strategy.PerformanceStrategy.getTradeScoreFormulaSupplyRuleList"
                    , recId);
                Q("#rule_detail_list").SetAttr("row_template", "#supply_order_rule_detail_list_template > tr");
            }
            else if (scoreType == SCORE_TYPE_ORDER)
            {
                Q("#rule_detail_list").DbBind("setting.strategy.PerformanceStrategy.getTradeScoreFormulaRuleList"
                    , recId);
                Q("#rule_detail_list").SetAttr("row_template", "#order_rule_detail_list_template > tr");
            }
            else if (scoreType == SCORE_TYPE_PICKLIST)
            {
                Q("#rule_detail_list").DbBind("setting.strategy.PerformanceStrategy.getPickListScoreFormulaRuleList"
                    , recId);
                Q("#rule_detail_list").SetAttr("row_template", "#picklist_rule_detail_list_template > tr");
            }
            else if (scoreType == SCORE_TYPE_LADDER && ladderType == LADDER_TYPE_ALLDAY)
            {
                Q("#rule_detail_list").DbBind("setting.strategy.PerformanceStrategy.getTradeLadderRuleList"
                    , recId);
                Q("#rule_detail_list").SetAttr("row_template", "#trade_ladder_rule_detail_list_template > tr");
                rightStyleType = LADDER_TYPE_RIGHT_STYLE;
            }
            else if (scoreType == SCORE_TYPE_LADDER && ladderType == LADDER_TYPE_PICKLIST && isGoodsLadder == true)
            {
                Q("#rule_detail_list").DbBind("setting.strategy.PerformanceStrategy.getPickListGoodsLadderRuleList"
                    , recId);
                Q("#rule_detail_list").SetAttr("row_template", "#picklist_goods_ladder_rule_detail_list_template > tr");
                rightStyleType = LADDER_TYPE_RIGHT_STYLE;
            }
            else if (scoreType == SCORE_TYPE_LADDER && ladderType == LADDER_TYPE_PICKLIST)
            {
                Q("#rule_detail_list").DbBind("setting.strategy.PerformanceStrategy.getPickListLadderRuleList"
                    , recId);
                Q("#rule_detail_list").SetAttr("row_template", "#picklist_ladder_rule_detail_list_template > tr");
                rightStyleType = LADDER_TYPE_RIGHT_STYLE;
            }

            //加载样式
            foreach (Element e in Q("#rule_detail_list").Children)
            {
                // Each bound row is given the same fixed height.
                e.SetStyleAttr("height", "50px");
            }

            //默认策略明细显示项特殊处理
            if (scoreType == SCORE_TYPE_LADDER && ladderType == LADDER_TYPE_PICKLIST && isGoodsLadder==true)
            {
                Q("#rule_detail_list").Child(Q("#rule_detail_list").ChildrenCount - 1).Child(2).SetText(defaultRuleDisplay);
            }
            // The last child is the default rule, so its first condition cell shows the message
            // instead of editable content.
            Q("#rule_detail_list").Child(Q("#rule_detail_list").ChildrenCount - 1).Child(1).SetText(defaultRuleDisplay);

            //计算样式，有些模块页面多显示一行内容，错位修正
            DynamicModifyRightDivStyle(rightStyleType);
        }

        //xCall加载+刷新规则明细列表--比较灵活，可以先删除后增加进来数据表格
        private void XCallRuleDetailList()
        {
            // Rebuilds the detail table from the visible selectors: pending edits and unsaved rows
            // are dropped first, and panels are hidden and emptied so none stays bound to a row
            // that is about to disappear.
            DeletedAllRuleDetail();
            HiddenRightOptionsDiv(string.Empty);
            CleanAllRightTable();

            int rightStyleType = NON_LADDER_TYPE_RIGHT_STYLE;
            // Values come from whichever header block is visible, since the two blocks hold
            // separate copies of the selects.
            Element overallEle = GetRuleInfoEle();

            int scoreType = overallEle.Q("#score_type").GetValue().ToInteger();
            int orderType = overallEle.Q("#order_type").GetValue().ToInteger();
            bool isSupply = false;
            if (orderType == ORDER_TYPE_SUPPLY)
            {
                isSupply = true;
            }
            // ladderType stays 0 when #ladder_type is absent; 0 matches no ladder branch, so a
            // ladder score type then falls to the order table at the end.
            int ladderType = 0;
            if (Q("#ladder_type") != null)
            {
                ladderType = Q("#ladder_type").GetValue().ToInteger();
            }
            bool isGoodsLadder = false;
            if (Q("#is_goods_ladder") != null)
            {
                isGoodsLadder = Q("#is_goods_ladder").GetValue().ToBool();
            }


            Q("#rule_detail_list").RemoveAttr("row_template");
            // Same branch order as DbBindRuleDetailList, but the supply table is chosen by the
            // supply order type instead of the employee type, and Xcall attach is used instead of
            // a bound query.
            if (scoreType == SCORE_TYPE_ORDER && isSupply == true)
            {
                Q("#rule_detail_list").Xcall("attach", "setting.strategy.PerformanceStrategy.getTradeScoreFormulaSupplyRuleList");
                Q("#rule_detail_list").SetAttr("row_template", "#supply_order_rule_detail_list_template > tr");
            }
            else if (scoreType == SCORE_TYPE_ORDER)
            {
                Q("#rule_detail_list").Xcall("attach", "setting.strategy.PerformanceStrategy.getTradeScoreFormulaRuleList");
                Q("#rule_detail_list").SetAttr("row_template", "#order_rule_detail_list_template > tr");
            }
            else if (scoreType == SCORE_TYPE_PICKLIST)
            {
                Q("#rule_detail_list").Xcall("attach", "setting.strategy.PerformanceStrategy.getPickListScoreFormulaRuleList");
                Q("#rule_detail_list").SetAttr("row_template", "#picklist_rule_detail_list_template > tr");
            }
            else if (scoreType == SCORE_TYPE_LADDER && ladderType == LADDER_TYPE_ALLDAY)
            {
                Q("#rule_detail_list").Xcall("attach", "setting.strategy.PerformanceStrategy.getTradeLadderRuleList");
                Q("#rule_detail_list").SetAttr("row_template", "#trade_ladder_rule_detail_list_template > tr");
                rightStyleType = LADDER_TYPE_RIGHT_STYLE;
            }
            else if (scoreType == SCORE_TYPE_LADDER && ladderType == LADDER_TYPE_PICKLIST && isGoodsLadder == true)
            {
                Q("#rule_detail_list").Xcall("attach", "setting.strategy.PerformanceStrategy.getPickListGoodsLadderRuleList");
                Q("#rule_detail_list").SetAttr("row_template", "#picklist_goods_ladder_rule_detail_list_template > tr");
                rightStyleType = LADDER_TYPE_RIGHT_STYLE;
            }
            else if (scoreType == SCORE_TYPE_LADDER && ladderType == LADDER_TYPE_PICKLIST)
            {
                Q("#rule_detail_list").Xcall("attach", "setting.strategy.PerformanceStrategy.getPickListLadderRuleList");
                Q("#rule_detail_list").SetAttr("row_template", "#picklist_ladder_rule_detail_list_template > tr");
                rightStyleType = LADDER_TYPE_RIGHT_STYLE;
            }
            else
            {
                // Any other combination falls back to the stockout order table and its template.
                Q("#rule_detail_list").Xcall("attach", "setting.strategy.PerformanceStrategy.getTradeScoreFormulaRuleList");
                Q("#rule_detail_list").SetAttr("row_template", "#order_rule_detail_list_template > tr");
            }

            // Removes the hidden attribute from every cell of the data rows so all columns show
            // after the attach.
            Q("#rule_detail_list").ForEach(delegate (Element tr)
            {
                foreach (Element e in tr.Children)
                {
                    e.RemoveAttr("hidden");
                }
            }, "tr:not(.header)");

            //计算样式，有些模块页面多显示一行内容，错位修正
            DynamicModifyRightDivStyle(rightStyleType);
        }

        //动态修改右侧DIV样式
        private void DynamicModifyRightDivStyle(int styleType)
        {
            // Sets the top offset of each right-hand panel: 215px for non-ladder tables and 270px
            // for ladder tables; other values leave the offsets unchanged.
            if (styleType == NON_LADDER_TYPE_RIGHT_STYLE)
            {
                foreach (Element span in Q("#right_options_div").Children)
                {
                    span.SetStyleAttr("top", "215px");
                }
            }
            else if (styleType == LADDER_TYPE_RIGHT_STYLE)
            {
                foreach (Element span in Q("#right_options_div").Children)
                {
                    span.SetStyleAttr("top", "270px");
                }
            }
        }

        //只是正式策略的明细可以Enable和Disable ，其它全部非激活状态
        private void DisableEnableOptions()
        {
            // Replays OnClickEnable on each row of the open panel, so cells of rows whose enable
            // box is unchecked are disabled and greyed, and checked ones are opened again.
            if (rightDivType == TRADE_CONTION_TYPE)
            {
                Q("#trade_options_list").ForEach(delegate (Element tr)
                {
                   OnClickEnable(tr.Field("enable"));
                }, "tr:not(.header)");
            }
            else if (rightDivType == GOODS_CONTION_TYPE)
            {
                Q("#goods_options_list").ForEach(delegate (Element tr)
                {
                   OnClickEnable(tr.Field("enable"));
                }, "tr:not(.header)");
            }
            else if (rightDivType == PICKLIST_CONTION_TYPE)
            {
                Q("#picklist_options_list").ForEach(delegate (Element tr)
                {
                   OnClickEnable(tr.Field("enable"));
                }, "tr:not(.header)");
            }
            else if (rightDivType == SUPPLY_TRADE_CONTION_TYPE)
            {
                // Only the panel named by rightDivType is touched; score formula and ladder region
                // panels have no enable boxes and are skipped.
                Q("#supply_trade_options_div").ForEach(delegate (Element tr)
                {
                   OnClickEnable(tr.Field("enable"));
                }, "tr:not(.header)");
            }
            else if (rightDivType == PICKLIST_GOODS_LADDER_CONTION_TYPE)
            {
                Q("#picklist_goods_ladder_options_list").ForEach(delegate (Element tr)
                {
                   OnClickEnable(tr.Field("enable"));
                }, "tr:not(.header)");
            }
        }

        //计分方式，只获得可视DIV
        private Element GetRuleInfoEle()
        {
            // The visible header is decided only by the non-ladder block's inline display being
            // "block"; in every other case the ladder block is returned.
            if ("block" == Q("#non_ladder_rule_info").StyleAttr("display"))
            {
                return Q("#non_ladder_rule_info");
            }
            return Q("#ladder_rule_info");
        }

        //当点击Enable复选框，不允许编辑
        [Click("[field=enable]")]
        private void OnClickEnable(Element e)
        {
            // When checked, the row's other cells are enabled unless the panel is bound to the
            // default row; when unchecked, they are disabled, prop1 and prop2 cleared, and the row
            // greyed.
            bool enable = e.Field("enable").GetValue().ToBool();
            if (enable)
            {
                // Four parents up from the checkbox is the options table, whose rec_id names the
                // detail row the panel is editing.
                Element tr = e.Parent.Parent.Parent.Parent;
                int recId = tr.Attr("rec_id").ToInteger();
                // Starts from the table's first child and replaces it with the detail row whose id
                // matches rec_id; if none matches, the first child is used for the default-row
                // test.
                Element selectTr = tr.Child(0);
                Q("#rule_detail_list").ForEach(delegate (Element detailTr)
                {
                    if (detailTr.RecId() == recId)
                    {
                        selectTr = detailTr;
                    }
                }, "tr:not(.header)");
                // The last row of the detail table is the default rule, the same rule used by
                // every panel handler.
                int lastRecId = Q("#rule_detail_list").Child(Q("#rule_detail_list").ChildrenCount - 1).RecId();

                Element parent = e.Parent.Parent.Parent;
                foreach (Element cell in parent.Children)
                {
                    // Cells holding the enable checkbox are skipped so the checkbox itself stays
                    // usable; all other non-empty cells open only when the bound row is not the
                    // default rule.
                    if (cell.ChildrenCount !=0 && cell.Child(0).Exists("[field='enable']") == false && selectTr.RecId() != lastRecId)
                    {
                        cell.RemoveAttr("disabled");
                    }
                }
                parent.SetStyleAttr("background-color", "white");
            }
            else
            {
                Element parent = e.Parent.Parent.Parent;
                foreach (Element cell in parent.Children)
                {
                    if(cell.ChildrenCount!=0 && cell.Child(0).Exists("[field='enable']") == false)
                    {
                        cell.SetAttr("disabled", "disabled");
                    }
                }
                // Unchecking discards the condition values, so a disabled row carries no stale
                // numbers into the next commit.
                parent.Q("[field='prop1']").SetValue(string.Empty);
                parent.Q("[field='prop2']").SetValue(string.Empty);
                parent.SetStyleAttr("background-color", "#EEEEEE");
            }
        }

        //员工选择
        [SelectChanged("#stockout_employee_type")]
        private void ChangeStockoutEmployeeType(Element e)
        {
            // The employee select value is read from its second child, then the options are
            // adjusted and the score type change is replayed, which reloads the detail table for
            // the new employee.
            e = e.Child(1);
            currentEmployeeType = e.Value.ToInteger();
            ChangeStockoutEmployeeType(currentEmployeeType);
            // Passes the non-ladder score select, so its current value decides the reload even
            // when the ladder header is the visible one.
            ChangeScoreType(Q("#non_ladder_rule_info #score_type"));
        }

        //员工选择时下拉框改变
        private void ChangeStockoutEmployeeType(int employeeType)
        {
            // Pickers get the picklist option back in the ladder type and both score selects if it
            // was removed; the option value is SCORE_TYPE_PICKLIST, which equals
            // LADDER_TYPE_PICKLIST numerically.
            if (employeeType == EMPLOYEE_TYPE_PICKER)
            {
                if (Q(string.Format("#ladder_type [value={0}]", SCORE_TYPE_PICKLIST)) == null)
                {
                    Element ele = new Element("option", "波次");
                    ele.SetAttr("value", SCORE_TYPE_PICKLIST);
                    // The option is appended into the last child of the select rather than into
                    // the select itself.
                    Q("#ladder_type").Child(Q("#ladder_type").ChildrenCount - 1).Append(ele);
                }

                if (Q(string.Format("#non_ladder_rule_info #score_type [value={0}]", SCORE_TYPE_PICKLIST)) == null)
                {
                    Element ele = new Element("option", "波次");
                    ele.SetAttr("value", SCORE_TYPE_PICKLIST);
                    Q("#non_ladder_rule_info #score_type").Child(Q("#ladder_type").ChildrenCount - 1).Append(ele);
                }

                if (Q(string.Format("#ladder_rule_info #score_type [value={0}]", SCORE_TYPE_PICKLIST)) == null)
                {
                    Element ele = new Element("option", "波次");
                    ele.SetAttr("value", SCORE_TYPE_PICKLIST);
                    Q("#ladder_rule_info #score_type").Child(Q("#ladder_type").ChildrenCount - 1).Append(ele);
                }
            }
            else if (employeeType == EMPLOYEE_TYPE_EXAMINER || employeeType == EMPLOYEE_TYPE_PACKER)
            {
                //复核或打包 默认最大化
                Q("#ladder_type").SetValue(LADDER_TYPE_ALLDAY);
                Q("#non_ladder_rule_info #score_type").SetValue(SCORE_TYPE_ORDER);
                Q("#ladder_rule_info #score_type").SetValue(SCORE_TYPE_ORDER);

                // Each removal is guarded by a presence check, so calling this twice for the same
                // employee type does nothing the second time.
                if (Q(string.Format("#ladder_type [value={0}]", SCORE_TYPE_PICKLIST)) != null)
                {
                    Q(string.Format("#ladder_type [value={0}]", SCORE_TYPE_PICKLIST)).Destroy();
                }

                if (Q(string.Format("#non_ladder_rule_info #score_type [value={0}]", SCORE_TYPE_PICKLIST)) != null)
                {
                    Q(string.Format("#non_ladder_rule_info #score_type [value={0}]", SCORE_TYPE_PICKLIST)).Destroy();
                }

                if (Q(string.Format("#ladder_rule_info #score_type [value={0}]", SCORE_TYPE_PICKLIST)) != null)
                {
                    Q(string.Format("#ladder_rule_info #score_type [value={0}]", SCORE_TYPE_PICKLIST)).Destroy();
                }
            }
        }

        [SelectChanged("#score_type")]
        private void ChangeScoreType(Element e)
        {
            // Handles the score select in either header block and also serves as a replay from
            // ChangeStockoutEmployeeType and ChangeOrderType.
            int scoreType = e.IntegerValue;
            // When the header block does not change, as for ladder to ladder or any move among
            // order and picklist, only the table is rebuilt; e.g. order to picklist reloads the
            // picklist table without copying header fields.
            if ((scoreType == SCORE_TYPE_LADDER && lastScoreType == SCORE_TYPE_LADDER)
                || (scoreType == SCORE_TYPE_ORDER && (lastScoreType == SCORE_TYPE_ORDER || lastScoreType == SCORE_TYPE_PICKLIST))
                || (scoreType == SCORE_TYPE_PICKLIST && (lastScoreType == SCORE_TYPE_ORDER || lastScoreType == SCORE_TYPE_PICKLIST)))
            {
                lastScoreType = scoreType;

                //重新加载策略
                XCallRuleDetailList();

                //重新加载右侧选项DIV的东西
                if (Q("#rule_detail_list").ChildrenCount == 1)
                {
                    OnClickNewDetail();
                }
                return;
            }

            // Switching to order or picklist scoring from ladder copies the ladder block's
            // editable inputs into the non-ladder block, so shared header fields such as the name
            // and dates are carried over.
            if (scoreType == SCORE_TYPE_ORDER || scoreType == SCORE_TYPE_PICKLIST)
            {
                //清楚上次非阶梯的计分规则
                Dictionary<string, object> lastFormua = Q("#ladder_rule_info").Inputs("[field]:not([not_update]):not([not_insert])");
                Q("#ladder_rule_info").SetStyleAttr("display", "none");
                Q("#non_ladder_rule_info").SetStyleAttr("display", "block");
                Q("#non_ladder_rule_info").Bind(lastFormua);
                //设置员工类型
                Q("#non_ladder_rule_info #stockout_employee_type [field=employee_type]").
                    SetValue(Q("#ladder_rule_info #stockout_employee_type [field=employee_type]").GetValue());
                Q("#non_ladder_rule_info #suppply_employee_type [field=employee_type]").
                    SetValue(Q("#ladder_rule_info #suppply_employee_type [field=employee_type]").GetValue());
            }
            else
            {
                //清楚上次阶梯的计分规则
                Dictionary<string, object> lastFormua = Q("#non_ladder_rule_info").Inputs("[field]:not([not_update]):not([not_insert])");
                Q("#ladder_rule_info").SetStyleAttr("display", "block");
                Q("#non_ladder_rule_info").SetStyleAttr("display", "none");
                Q("#ladder_rule_info").Bind(lastFormua);
                //设置员工类型
                Q("#ladder_rule_info #stockout_employee_type [field=employee_type]").
                    SetValue(Q("#non_ladder_rule_info #stockout_employee_type [field=employee_type]").GetValue());
                Q("#ladder_rule_info #suppply_employee_type [field=employee_type]").
                    SetValue(Q("#non_ladder_rule_info #suppply_employee_type [field=employee_type]").GetValue());

                // ChangeLadderConditione refreshes the goods-ladder checkbox for the new header
                // and itself rebuilds the table; the rebuild below runs again once both score
                // selects hold the new value.
                ChangeLadderConditione();
            }

            //设置计分方式
            Q("#non_ladder_rule_info #score_type").SetValue(scoreType);
            Q("#ladder_rule_info #score_type").SetValue(scoreType);


            //重新加载策略
            XCallRuleDetailList();

            //重新加载右侧选项DIV的东西
            if (Q("#rule_detail_list").ChildrenCount == 1)
            {
                OnClickNewDetail();
            }
            // lastScoreType is updated only at the end, because the shortcut test above must
            // compare the new value with the previous one.
            lastScoreType = scoreType;

        }

        //出库单或补货单
        [SelectChanged("#order_type")]
        private void ChangeOrderType(Element e)
        {

            // Stockout shows the stockout employee select with picker chosen and all score
            // options; supply shows the supply employee select, forces order scoring and hides
            // picklist and ladder options.
            int orderType = e.IntegerValue;
            if (orderType == ORDER_TYPE_STOCKOUT)
            {
                currentEmployeeType = EMPLOYEE_TYPE_PICKER;
                Q("#ladder_rule_info #suppply_employee_type").SetStyleAttr("display", "none");
                Q("#non_ladder_rule_info #suppply_employee_type").SetStyleAttr("display", "none");
                Q("#ladder_rule_info #stockout_employee_type").SetStyleAttr("display", "block");
                Q("#non_ladder_rule_info #stockout_employee_type").SetStyleAttr("display", "block");

                // The employee select is reset in both blocks, matching currentEmployeeType set
                // just above.
                Q("#ladder_rule_info #stockout_employee_type").Field("employee_type").
                    SetValue(EMPLOYEE_TYPE_PICKER);
                Q("#non_ladder_rule_info #stockout_employee_type").Field("employee_type").
                    SetValue(EMPLOYEE_TYPE_PICKER);

                Q(string.Format("#non_ladder_rule_info #score_type [value={0}]", SCORE_TYPE_ORDER)).
                    SetStyleAttr("display", "block");
                Q(string.Format("#ladder_rule_info #score_type [value={0}]", SCORE_TYPE_ORDER)).
                    SetStyleAttr("display", "block");

                // Picklist options may have been destroyed by an earlier examiner or packer
                // choice, so they are only shown again when present.
                if (Q(string.Format("#non_ladder_rule_info #score_type [value={0}]", SCORE_TYPE_PICKLIST)) != null)
                {
                    Q(string.Format("#non_ladder_rule_info #score_type [value={0}]", SCORE_TYPE_PICKLIST)).
                        SetStyleAttr("display", "block");
                }

                if (Q(string.Format("#ladder_rule_info #score_type [value={0}]", SCORE_TYPE_PICKLIST)) != null)
                {
                    Q(string.Format("#ladder_rule_info #score_type [value={0}]", SCORE_TYPE_PICKLIST)).
                        SetStyleAttr("display", "block");
                }

                Q(string.Format("#non_ladder_rule_info #score_type [value={0}]", SCORE_TYPE_LADDER)).
                    SetStyleAttr("display", "block");
                Q(string.Format("#ladder_rule_info #score_type [value={0}]", SCORE_TYPE_LADDER)).
                    SetStyleAttr("display", "block");
            }
            else
            {
                currentEmployeeType = EMPLOYEE_TYPE_SUPPLYER;

                Q("#ladder_rule_info #suppply_employee_type").SetStyleAttr("display", "block");
                Q("#non_ladder_rule_info #suppply_employee_type").SetStyleAttr("display", "block");
                Q("#ladder_rule_info #stockout_employee_type").SetStyleAttr("display", "none");
                Q("#non_ladder_rule_info #stockout_employee_type").SetStyleAttr("display", "none");

                Q("#non_ladder_rule_info #score_type").SetValue(SCORE_TYPE_ORDER);
                Q("#ladder_rule_info #score_type").SetValue(SCORE_TYPE_ORDER);

                Q(string.Format("#non_ladder_rule_info #score_type [value={0}]", SCORE_TYPE_ORDER)).
                    SetStyleAttr("display", "block");
                Q(string.Format("#ladder_rule_info #score_type [value={0}]", SCORE_TYPE_ORDER)).
                    SetStyleAttr("display", "block");

                if (Q(string.Format("#non_ladder_rule_info #score_type [value={0}]", SCORE_TYPE_PICKLIST)) != null)
                {
                    Q(string.Format("#non_ladder_rule_info #score_type [value={0}]", SCORE_TYPE_PICKLIST)).
                        SetStyleAttr("display", "none");
                }

                if (Q(string.Format("#ladder_rule_info #score_type [value={0}]", SCORE_TYPE_PICKLIST)) != null)
                {
                    Q(string.Format("#ladder_rule_info #score_type [value={0}]", SCORE_TYPE_PICKLIST)).
                        SetStyleAttr("display", "none");
                }

                Q(string.Format("#non_ladder_rule_info #score_type [value={0}]", SCORE_TYPE_LADDER)).
                    SetStyleAttr("display", "none");
                Q(string.Format("#ladder_rule_info #score_type [value={0}]", SCORE_TYPE_LADDER)).
                    SetStyleAttr("display", "none");

                // SetValue returns the element, which is handed to ChangeScoreType so the supply
                // switch reloads the order table.
                ChangeScoreType(Q("#score_type").SetValue(SCORE_TYPE_ORDER));
            }
            // Runs for both order types; it resets the goods-ladder checkbox and rebuilds the
            // detail table again.
            ChangeLadderConditione();
        }

        /// <summary>
        /// 清除Tr里面数据
        /// </summary>
        /// <param name="tr"></param>
        private void CleanTrValue(Element tr)
        {
            // Rows are reset according to their marker attribute: range rows get relation 1 and
            // empty values, select rows get prop1 0, and include/exclude rows get relation 1 and
            // an empty prop1; in every case the enable box is cleared.
            if (tr.AttrExists("equation_tr"))
            {
                tr.Field("enable").SetValue(false);
                tr.Field("relation").SetValue(1);
                tr.Field("prop1").SetValue(string.Empty);
                tr.Field("prop2").SetValue(string.Empty);
            }
            else if (tr.AttrExists("select_tr"))
            {
                tr.Field("enable").SetValue(false);
                tr.Field("prop1").SetValue(0);
            }
            else if (tr.AttrExists("appoint_exclude_tr"))
            {
                tr.Field("enable").SetValue(false);
                tr.Field("relation").SetValue(1);
                tr.Field("prop1").SetValue(string.Empty);
            }
        }

        //新增明细策略时，或者变更策略时，清理右侧所有的值的界面显示
        private void CleanAllRightTable()
        {
            //阶梯
            CleanLadderRegion();
            // Every panel is emptied and loses its rec_id, so OnClickLeftDetailDiv finds nothing
            // bound and commits nothing after a table rebuild.
            CleanTradeOptions();
            CleanPicklistOptions();
            CleanGoodsOptions();
            CleanPicklistGoodsLadderOptions();
            CleanSupplyOptions();
            CleanScoreFormula();
        }

        private void CleanLadderRegion()
        {
            // Clears the region rows without removing them; rows added for a longer stored ladder
            // stay in place.
            Q("#ladder_region_list").ForEach(delegate (Element tr)
            {
               tr.Field("less_value").SetValue(string.Empty);
               tr.Field("max_value").SetValue(string.Empty);
               tr.Field("score").SetValue(string.Empty);
            }, "tr:not(.header)");
            // Removing rec_id unbinds the panel: a later commit reads 0 and returns without
            // storing anything.
            Q("#ladder_region_list").RemoveAttr("rec_id");
        }

        private void CleanTradeOptions()
        {
            // Each condition panel is cleared row by row through CleanTrValue and then unbound by
            // removing rec_id; the following Clean* methods repeat this for their own panel.
            Q("#trade_options_list").ForEach(delegate (Element tr)
            {
                CleanTrValue(tr);
            }, "tr:not(.header)");
            Q("#trade_options_list").RemoveAttr("rec_id");
        }

        private void CleanPicklistOptions()
        {
            Q("#picklist_options_list").ForEach(delegate (Element tr)
            {
               CleanTrValue(tr);
            }, "tr:not(.header)");
            Q("#picklist_options_list").RemoveAttr("rec_id");
        }

        private void CleanGoodsOptions()
        {
            Q("#goods_options_list").ForEach(delegate (Element tr)
            {
               CleanTrValue(tr);
            }, "tr:not(.header)");
            Q("#goods_options_list").RemoveAttr("rec_id");
        }

        private void CleanPicklistGoodsLadderOptions()
        {
            Q("#picklist_goods_ladder_options_list").ForEach(delegate (Element tr)
            {
               CleanTrValue(tr);
            }, "tr:not(.header)");
            Q("#picklist_goods_ladder_options_list").RemoveAttr("rec_id");
        }

        private void CleanSupplyOptions()
        {
            Q("#supply_trade_options_list").ForEach(delegate (Element tr)
            {
               CleanTrValue(tr);
            }, "tr:not(.header)");
            Q("#supply_trade_options_list").RemoveAttr("rec_id");
        }

        private void CleanScoreFormula()
        {
            // Items are collected first and destroyed afterwards, because destroying inside the
            // index loop would shift the remaining children and skip some; children with
            // not_delete are kept.
            List<Element> deletedList = new List<Element>();
            for (int i = 0, j = Q("#container").ChildrenCount; i < j; i++)
            {
                Element row = Q("#container").Child(i);
                if (!row.AttrExists("not_delete"))
                {
                    deletedList.Add(row);
                }
            }
            foreach (Element tobeDeleted in deletedList)
            {
                tobeDeleted.Destroy();
            }
            // Unbinds the formula panel from its row, like the condition panels.
            Q("#score_formula_div").RemoveAttr("rec_id");
        }

        //阶梯条件
        [SelectChanged("#ladder_condition")]
        private void ChangeLadderConditione()
        {
            // Every condition change starts with the goods-ladder flag off, so a hidden checkbox
            // cannot keep selecting the goods-ladder table.
            Q("#is_goods_ladder").SetValue(false);

            // Visible only for the goods-number condition with a picklist ladder under ladder
            // scoring; for example the order-number condition hides it even on a picklist ladder.
            if (Q("#ladder_rule_info #ladder_condition").IntegerValue == LADDER_CONDITION_GOODS_NUM
                && Q("#ladder_rule_info #ladder_type").IntegerValue == LADDER_TYPE_PICKLIST
                && Q("#ladder_rule_info #score_type").IntegerValue == SCORE_TYPE_LADDER)
            {
                Q("#is_goods_ladder").Parent.SetStyleAttr("display", "block");
            }
            else
            {
                Q("#is_goods_ladder").Parent.SetStyleAttr("display", "none");
            }

            //重新加载阶梯规则列表
            XCallRuleDetailList();

            // Adds a first row when the rebuilt table is empty, making it the default rule.
            if (Q("#rule_detail_list").ChildrenCount == 1)
            {
                OnClickNewDetail();
            }

        }

        //阶梯类型
        [SelectChanged("#ladder_type")]
        private void ChangeLadderType()
        {
            // Clears the flag, then ChangeLadderConditione updates visibility and rebuilds the
            // table; the table is rebuilt again below with the same selections.
            Q("#is_goods_ladder").SetValue(false);

            ChangeLadderConditione();

            //重新加载阶梯规则列表
            XCallRuleDetailList();

            if (Q("#rule_detail_list").ChildrenCount == 1)
            {
                OnClickNewDetail();
            }

        }

        //是否商品阶梯
        [Click("#is_goods_ladder")]
        private void ChangeIsGoodsLadder(Element e)
        {
            //重新加载阶梯规则列表
            XCallRuleDetailList();

            // Toggling the flag switches between the two picklist ladder tables, so pending rows
            // and edits are dropped and the table is rebuilt.
            if (Q("#rule_detail_list").ChildrenCount == 1)
            {
                OnClickNewDetail();
            }
        }

        /// <summary>
        /// Ids for rows that are not yet saved: -1, then -2 and so on; other code treats ids of 0
        /// or less as unsaved, e.g. they are never put in deletedDetailRecIdList and cannot be
        /// moved.
        /// </summary>
        int newRecId = -1;
        //主界面新增规则明细
        [Click("#btn_new_deail")]
        private void OnClickNewDetail()
        {
            // Picks the row template from the visible header's score type and order type plus the
            // ladder type and goods-ladder flag, with the same branch order as
            // XCallRuleDetailList.
            Element overallEle = GetRuleInfoEle();

            int scoreType = overallEle.Q("#score_type").GetValue().ToInteger();
            int orderType = overallEle.Q("#order_type").GetValue().ToInteger();
            bool isSupply = false;
            if (orderType == ORDER_TYPE_SUPPLY)
            {
                isSupply = true;
            }
            int ladderType = LADDER_TYPE_ALLDAY;
            if (Q("#ladder_type") != null)
            {
                ladderType = Q("#ladder_type").GetValue().ToInteger();
            }
            bool isGoodsLadder = false;
            if (Q("#is_goods_ladder") != null)
            {
                isGoodsLadder = Q("#is_goods_ladder").GetValue().ToBool();
            }
            // Starts from the stockout order template, which is kept when no branch matches.
            Element newRow = Q("#order_rule_detail_list_template > tr").Clone();
            Q("#rule_detail_list").RemoveAttr("row_template");
            // Decided before the insert: with only the header present, the new row will be the
            // last row and so the default rule.
            bool isLastRow = Q("#rule_detail_list").ChildrenCount == 1;
            if (scoreType == SCORE_TYPE_ORDER && isSupply == true)
            {
                newRow = Q("#supply_order_rule_detail_list_template > tr").Clone();

            }
            else if (scoreType == SCORE_TYPE_ORDER)
            {
                newRow = Q("#order_rule_detail_list_template > tr").Clone();

            }
            else if (scoreType == SCORE_TYPE_PICKLIST)
            {
                newRow = Q("#picklist_rule_detail_list_template > tr").Clone();

            }
            else if (scoreType == SCORE_TYPE_LADDER && ladderType == LADDER_TYPE_ALLDAY)
            {
                newRow = Q("#trade_ladder_rule_detail_list_template > tr").Clone();
            }
            else if (scoreType == SCORE_TYPE_LADDER && ladderType == LADDER_TYPE_PICKLIST && isGoodsLadder == true)
            {
                // The goods-ladder default row shows the message in its first two cells, matching
                // the extra column of that table.
                newRow = Q("#picklist_goods_ladder_rule_detail_list_template > tr").Clone();
                if(isLastRow)
                {
                    newRow.Child(0).SetText(defaultRuleDisplay);
                    newRow.Child(1).SetText(defaultRuleDisplay);
                }
            }
            else if (scoreType == SCORE_TYPE_LADDER && ladderType == LADDER_TYPE_PICKLIST)
            {
                newRow = Q("#picklist_ladder_rule_detail_list_template > tr").Clone();

            }

            // The default row's first cell is overwritten with the message whatever template was
            // used.
            if (isLastRow)
            {
                newRow.Child(0).SetText(defaultRuleDisplay);
            }
            //默认按倒序修改ID,保证正常保存
            newRow.SetAttr("rec_id", newRecId);
            //新增表格数据永远插在表格数据的最上面
            int index = 1;
            Q("#rule_detail_list").Insert(newRow, index);
            // Decrementing after use keeps every unsaved row id distinct within the window.
            newRecId--;
        }

        //界面切换右边可视化窗体
        [MouseDown("#switch_right")]
        private void OnClickSwitchRight(Element e)
        {
            // Toggles the right-hand panel area and swaps the arrow image to match the new state.
            if (Q("#right_options_div").StyleAttr("display") == "none")
            {
                Q("#switch_right").SetAttr("src", "../../../theme/arrow_right.png");
                Q("#right_options_div").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#switch_right").SetAttr("src", "../../../theme/arrow_left.png");
                Q("#right_options_div").SetStyleAttr("display", "none");
            }
        }

        //弹出右侧DIV
        private void PopupRightDiv()
        {
            // Always opens the panel area, used by the cell handlers before showing their panel.
            Q("#switch_right").SetAttr("src", "../../../theme/arrow_right.png");
            Q("#right_options_div").SetStyleAttr("display", "block");
        }

        //出库单-计分条件
        [MouseDown("[field='trade_options_display']")]
        private void OnClickOrderCondition(Element e)
        {
            // The previously open panel is committed first; if that fails, for example on a bad
            // number, the new panel is not opened.
            bool promptParam = OnClickLeftDetailDiv(null);
            if (!promptParam)
            {
                //有问题，直接打断，不再往下执行
                return;
            }
            PopupRightDiv();
            HiddenRightOptionsDiv("trade_options_div");
            // rightDivType is set only after the commit above, so that commit used the kind of the
            // panel that was open before.
            rightDivType = TRADE_CONTION_TYPE;
            //清空,显示默认值
            Q("#trade_options_list").ForEach(delegate (Element tr)
            {
                tr.Field("enable").SetValue(false);
                if (tr.Field("prop_name").Attr("value") == "trade_label" || tr.Field("prop_name").Attr("value") == "pick_group")
                {
                    tr.Field("prop1").SetValue(string.Empty);
                    tr.Field("prop2").SetValue(string.Empty);

                }
                else
                {
                    tr.Field("relation").SetValue(string.Empty);
                    tr.Field("prop1").SetValue(string.Empty);
                    tr.Field("prop2").SetValue(string.Empty);
                }
            }, "tr:not(.header)");

            Element parent = e.Parent;
            int recId = parent.RecId();
            // Binds the panel to the clicked row; the commit in OnClickLeftDetailDiv reads this id
            // back.
            Q("#trade_options_list").SetAttr("rec_id", recId);

            // The default row's enable boxes are disabled so no conditions can be switched on for
            // it; other rows get them enabled again.
            int lastRecId = Q("#rule_detail_list").Child(Q("#rule_detail_list").ChildrenCount - 1).RecId();
            if (recId == lastRecId)
            {
                //默认策略
                Q("#trade_options_list").ForEach(delegate (Element tr)
                {
                    tr.Q("[field='enable']").SetAttr("disabled", "disabled");
                }, "tr:not(.header)");
            }
            else
            {
                Q("#trade_options_list").ForEach(delegate (Element tr)
                {
                    tr.Q("[field='enable']").RemoveAttr("disabled");
                }, "tr:not(.header)");
            }

            // A row with no stored trade_options keeps the cleared panel; cells are still disabled
            // to match the unchecked boxes.
            string tradeOptions = parent.GetData("trade_options", string.Empty);
            if (tradeOptions == string.Empty)
            {
                //disable不需要编辑的，保证不会误触
                DisableEnableOptions();
                return;
            }
            // Stored data is a JSON object keyed by prop name; each entry is read with enable,
            // prop_name and relation by indexer, so each stored entry is expected to carry those
            // keys, while prop1 and prop2 default to empty.
            IDictionary<string, object> tradeOptionString = (IDictionary<string, object>)JSON.Decode(tradeOptions);
            //这边编辑，必须严格按照html上的顺序编排
            foreach (string tradeOptionName in tradeOptionNames)
            {
                if (!tradeOptionString.ContainsKey(tradeOptionName))
                {
                    continue;
                }
                IDictionary<string, object> tradeOption = (IDictionary<string, object>)tradeOptionString[tradeOptionName];
                bool enable = tradeOption["enable"].ToBool();
                object propName = tradeOption["prop_name"];
                object relation = tradeOption["relation"];
                object prop1 = tradeOption.ContainsKey("prop1") ? tradeOption["prop1"] : string.Empty;
                object prop2 = tradeOption.ContainsKey("prop2") ? tradeOption["prop2"] : string.Empty;
                // The panel row is found as the parent of the element whose value attribute equals
                // the prop name.
                Element tr = Q(string.Format("#trade_options_list [value={0}]", tradeOptionName)).Parent;
                tr.Q("[field='enable']").SetValue(enable);
                // Numeric conditions restore relation and both bounds; label, pick group and
                // warehouse conditions restore only prop1, and names in neither group, such as
                // contain_spec, get only their enable box set.
                if (tradeOptionName == "goods_total_weight" || tradeOptionName == "goods_species_num" || tradeOptionName == "goods_total_num" || tradeOptionName == "goods_total_volume" || tradeOptionName == "receivable" || tradeOptionName == "original_goods_species_num" || tradeOptionName == "original_goods_total_num")
                {
                    tr.Q("[field='relation']").SetValue(relation);
                    tr.Q("[field='prop1']").SetValue(prop1);
                    tr.Q("[field='prop2']").SetValue(prop2);
                }
                else if (tradeOptionName == "trade_label" || tradeOptionName == "detail_pick_group" || tradeOptionName == "warehouse_name" || tradeOptionName == "pick_group")
                {
                    tr.Q("[field='prop1']").SetValue(prop1);
                }
            }
            //disable不需要编辑的，保证不会误触
            DisableEnableOptions();
        }

        //补货单
        [MouseDown("[field='supply_trade_options_display']")]
        private void OnClickSupplyOrderCondition(Element e)
        {
            // Same flow as the trade panel, for supply orders: commit the previous panel, open and
            // clear this one, guard the default row, then restore from supply_trade_options.
            bool promptParam = OnClickLeftDetailDiv(null);
            if (!promptParam)
            {
                //有问题，直接打断，不再往下执行
                return;
            }
            PopupRightDiv();
            HiddenRightOptionsDiv("supply_trade_options_div");
            rightDivType = SUPPLY_TRADE_CONTION_TYPE;
            //清空,显示默认值
            Q("#supply_trade_options_list").ForEach(delegate (Element tr)
            {
               tr.Field("enable").SetValue(false);
                // The supply type row keeps its relation when cleared; numeric rows also lose it.
                if (tr.Field("prop_name").Attr("value") == "supply_type")
                {
                    tr.Field("prop1").SetValue(string.Empty);
                    tr.Field("prop2").SetValue(string.Empty);
                }
                else
                {
                    tr.Field("relation").SetValue(string.Empty);
                    tr.Field("prop1").SetValue(string.Empty);
                    tr.Field("prop2").SetValue(string.Empty);
                }
            }, "tr:not(.header)");
            Element parent = e.Parent;
            int recId = parent.RecId();
            int lastRecId = Q("#rule_detail_list").Child(Q("#rule_detail_list").ChildrenCount - 1).RecId();
            if (recId == lastRecId)
            {
                //默认策略
                Q("#supply_trade_options_list").ForEach(delegate (Element tr)
                {
                    tr.Q("[field='enable']").SetAttr("disabled", "disabled");
                }, "tr:not(.header)");
            }
            else
            {
                Q("#supply_trade_options_list").ForEach(delegate (Element tr)
                {
                    tr.Q("[field='enable']").RemoveAttr("disabled");
                }, "tr:not(.header)");
            }
            // The panel is bound to the row after the enable boxes are set, before stored values
            // are read.
            Q("#supply_trade_options_list").SetAttr("rec_id", recId);

            string supplyOptions = parent.GetData("supply_trade_options", string.Empty);
            if (supplyOptions == string.Empty)
            {
                //disable不需要编辑的，保证不会误触
                DisableEnableOptions();
                return;
            }
            IDictionary<string, object> supplyOptionString = (IDictionary<string, object>)JSON.Decode(supplyOptions);
            //这边编辑，必须严格按照html上的顺序编排
            foreach (string supplyOptionName in supplyTradeOptionNames)
            {
                if (!supplyOptionString.ContainsKey(supplyOptionName))
                {
                    continue;
                }
                IDictionary<string, object> supplyOption = (IDictionary<string, object>)supplyOptionString[supplyOptionName];
                bool enable = supplyOption["enable"].ToBool();
                object propName = supplyOption["prop_name"];
                object relation = supplyOption["relation"];
                object prop1 = supplyOption.ContainsKey("prop1") ? supplyOption["prop1"] : string.Empty;
                object prop2 = supplyOption.ContainsKey("prop2") ? supplyOption["prop2"] : string.Empty;
                Element tr = Q(string.Format("#supply_trade_options_list [value={0}]", supplyOptionName)).Parent;
                tr.Q("[field='enable']").SetValue(enable);
                // Numeric supply conditions restore relation and both bounds, while supply type
                // and warehouse restore only prop1.
                if (supplyOptionName == "goods_total_weight" || supplyOptionName == "goods_species_num" || supplyOptionName == "goods_total_num" || supplyOptionName == "goods_total_volume")
                {
                    tr.Q("[field='relation']").SetValue(relation);
                    tr.Q("[field='prop1']").SetValue(prop1);
                    tr.Q("[field='prop2']").SetValue(prop2);
                }
                else if (supplyOptionName == "supply_type" || supplyOptionName == "warehouse_name")
                {
                    tr.Q("[field='prop1']").SetValue(prop1);
                }
            }
            //disable不需要编辑的，保证不会误触
            DisableEnableOptions();
        }

        private void ChangeSimpleCommon()
        {
            // Rebuilds the simple-mode shortcut list for the current employee type; for pickers
            // the first #score_type decides between stockout and picklist shortcuts.
            Q("#simple_common").A("div[v]").ForEach(delegate (Element e)
            {
                e.Destroy();
            });
            int typeIndex = Q("#score_type").IntegerValue;
            Element simpleCommon = Q("#simple_common");
            List<FormulaField> customFields = new List<FormulaField>();
            // Any picker with a score type other than order or picklist, such as ladder, reaches
            // the alert and leaves the list empty.
            if(currentEmployeeType == EMPLOYEE_TYPE_SUPPLYER)
            {
                customFields = GetSupplyerSimpleModeFields();
            }
            else if (currentEmployeeType == EMPLOYEE_TYPE_PACKER)
            {
                customFields = GetPackagerSimpleModeFields();
            }
            else if (currentEmployeeType == EMPLOYEE_TYPE_EXAMINER)
            {
                customFields = GetExaminerSimpleModeFields();
            }
            else if (currentEmployeeType == EMPLOYEE_TYPE_PICKER && typeIndex == SCORE_TYPE_ORDER)
            {
                customFields = GetPickerStockoutSimpleModeFields();
            }
            else if (currentEmployeeType == EMPLOYEE_TYPE_PICKER && typeIndex == SCORE_TYPE_PICKLIST)
            {
                customFields = GetPickerPicklistSimpleModeFields();
            }
            else
            {
                Alert("Invalid Formual Mode");
                return;
            }
            foreach (FormulaField element in customFields)
            {
                Element div = new Element("div", element.Name);
                div.SetAttr("v", element.Field);
                div.SetAttr("title", element.Title);
                simpleCommon.Append(div);
            }
        }

        //计分公式
        [MouseDown("[field='score_formula_display']")]
        private void OnClickScoreFormula(Element td)
        {
            // The shortcut list is rebuilt before the previous panel is committed, so it reflects
            // the current employee and score type.
            ChangeSimpleCommon();

            bool promptParam = OnClickLeftDetailDiv(null);
            if (!promptParam)
            {
                //有问题，直接打断，不再往下执行
                return;
            }
            PopupRightDiv();
            HiddenRightOptionsDiv("score_formula_div");
            rightDivType = SCORE_FORMULA_TYPE;
            Element parent = td.Parent;
            int recId = parent.RecId();

            // Binds the formula panel to the clicked row for the later commit.
            Q("#score_formula_div").SetAttr("rec_id", recId);

            //删除原运算符
            List<Element> tobeDeleted = new List<Element>();
            for (int i = 0, j = container.ChildrenCount; i < j; i++)
            {
                Element row = container.Child(i);
                if (!row.AttrExists("not_delete"))
                {
                    tobeDeleted.Add(row);
                }
            }
            foreach (Element tobeDel in tobeDeleted)
            {
                tobeDel.Destroy();
            }
            // Fills the container with the row's stored formula tokens and refreshes its readable
            // text.
            EditFormula(parent);
        }

        [MouseDown("[field='picklist_options_display']")]
        private void OnClickPickListOptionsFormula(Element td)
        {
            // Same flow as the other condition panels, restoring from the row's picklist_options
            // data.
            bool promptParam = OnClickLeftDetailDiv(null);
            if (!promptParam)
            {
                //有问题，直接打断，不再往下执行
                return;
            }
            PopupRightDiv();
            HiddenRightOptionsDiv("picklist_options_div");
            rightDivType = PICKLIST_CONTION_TYPE;
            Element parent = td.Parent;
            int recId = parent.RecId();

            int lastRecId = Q("#rule_detail_list").Child(Q("#rule_detail_list").ChildrenCount - 1).RecId();
            if (recId == lastRecId)
            {
                //默认策略
                Q("#picklist_options_list").ForEach(delegate (Element tr)
                {
                    tr.Q("[field='enable']").SetAttr("disabled", "disabled");
                }, "tr:not(.header)");
            }
            else
            {
                Q("#picklist_options_list").ForEach(delegate (Element tr)
                {
                    tr.Q("[field='enable']").RemoveAttr("disabled");
                }, "tr:not(.header)");
            }

            // Binding and clearing happen after the enable boxes are set, so restored values below
            // overwrite the cleared ones.
            Q("#picklist_options_list").SetAttr("rec_id", recId);
            Q("#picklist_options_list").ForEach(delegate (Element tr)
            {
                tr.Field("enable").SetValue(false);
                tr.Field("prop1").SetValue(string.Empty);
                tr.Field("prop2").SetValue(string.Empty);
            }, "tr:not(.header)");
            string picklistOptions = parent.GetData("picklist_options", string.Empty);
            if (picklistOptions == string.Empty)
            {
                //disable不需要编辑的，保证不会误触
                DisableEnableOptions();
                return;
            }
            IDictionary<string, object> picklistOptionString = (IDictionary<string, object>)JSON.Decode(picklistOptions);
            foreach (string picklistOptionName in picklistOptionNames)
            {
                if (!picklistOptionString.ContainsKey(picklistOptionName))
                {
                    continue;
                }
                IDictionary<string, object> supplyOption = (IDictionary<string, object>)picklistOptionString[picklistOptionName];
                bool enable = supplyOption["enable"].ToBool();
                object propName = supplyOption["prop_name"];
                object relation = supplyOption["relation"];
                object prop1 = supplyOption.ContainsKey("prop1") ? supplyOption["prop1"] : string.Empty;
                Element tr = Q(string.Format("#picklist_options_list [value={0}]", picklistOptionName)).Parent;
                tr.Q("[field='enable']").SetValue(enable);
                // Both branches restore only prop1, including the warehouse condition.
                if (picklistOptionName == "pick_group" || picklistOptionName == "detail_pick_group")
                {
                    tr.Q("[field='prop1']").SetValue(prop1);
                }
                else if (picklistOptionName == "warehouse_name" || picklistOptionName == "pick_group")
                {
                    tr.Q("[field='prop1']").SetValue(prop1);
                }
            }
            DisableEnableOptions();
        }

        //商品阶梯-波次
        [MouseDown("[field='picklist_goods_ladder_options_display']")]
        private void OnClickPickListGoodsLadderOptionsFormula(Element td)
        {
            // Restores from the same picklist_options data key as the picklist panel, and the
            // commit for this panel writes that key too.
            bool promptParam = OnClickLeftDetailDiv(null);
            if (!promptParam)
            {
                //有问题，直接打断，不再往下执行
                return;
            }
            PopupRightDiv();
            HiddenRightOptionsDiv("picklist_goods_ladder_options_div");
            rightDivType = PICKLIST_GOODS_LADDER_CONTION_TYPE;
            Element parent = td.Parent;
            int recId = parent.RecId();

            int lastRecId = Q("#rule_detail_list").Child(Q("#rule_detail_list").ChildrenCount - 1).RecId();
            if (recId == lastRecId)
            {
                //默认策略
                Q("#picklist_goods_ladder_options_list").ForEach(delegate (Element tr)
                {
                    tr.Q("[field='enable']").SetAttr("disabled", "disabled");
                }, "tr:not(.header)");
            }
            else
            {
                Q("#picklist_goods_ladder_options_list").ForEach(delegate (Element tr)
                {
                    tr.Q("[field='enable']").RemoveAttr("disabled");
                }, "tr:not(.header)");
            }

            Q("#picklist_goods_ladder_options_list").SetAttr("rec_id", recId);
            Q("#picklist_goods_ladder_options_list").ForEach(delegate (Element tr)
            {
                tr.Field("enable").SetValue(false);
                tr.Field("prop1").SetValue(string.Empty);
                tr.Field("prop2").SetValue(string.Empty);
            }, "tr:not(.header)");
            string picklistOptions = parent.GetData("picklist_options", string.Empty);
            if (picklistOptions == string.Empty)
            {
                //disable不需要编辑的，保证不会误触
                DisableEnableOptions();
                return;
            }
            IDictionary<string, object> picklistOptionString = (IDictionary<string, object>)JSON.Decode(picklistOptions);
            foreach (string picklistOptionName in ladderPicklistGoodsnumOptionNames)
            {
                if (!picklistOptionString.ContainsKey(picklistOptionName))
                {
                    continue;
                }
                IDictionary<string, object> supplyOption = (IDictionary<string, object>)picklistOptionString[picklistOptionName];
                bool enable = supplyOption["enable"].ToBool();
                object propName = supplyOption["prop_name"];
                object relation = supplyOption["relation"];
                object prop1 = supplyOption.ContainsKey("prop1") ? supplyOption["prop1"] : string.Empty;
                object prop2 = supplyOption.ContainsKey("prop2") ? supplyOption["prop2"] : string.Empty;
                Element tr = Q(string.Format("#picklist_goods_ladder_options_list [value={0}]", picklistOptionName)).Parent;
                tr.Q("[field='enable']").SetValue(enable);
                // Pick group conditions restore prop1, while goods species and goods count restore
                // relation and both bounds.
                if (picklistOptionName == "pick_group" || picklistOptionName == "detail_pick_group")
                {
                    tr.Q("[field='prop1']").SetValue(prop1);
                }
                else if (picklistOptionName == "goods_species_num" || picklistOptionName == "goods_total_num")
                {
                    tr.Q("[field='relation']").SetValue(relation);
                    tr.Q("[field='prop1']").SetValue(prop1);
                    tr.Q("[field='prop2']").SetValue(prop2);
                }
            }
            DisableEnableOptions();
        }

        [MouseDown("[field='goods_options_display']")]
        private void OnClickGoodsOptionsFormula(Element td)
        {
            // Same flow as the other condition panels, restoring from goods_options.
            bool promptParam = OnClickLeftDetailDiv(null);
            if (!promptParam)
            {
                //有问题，直接打断，不再往下执行
                return;
            }
            PopupRightDiv();
            HiddenRightOptionsDiv("goods_options_div");
            rightDivType = GOODS_CONTION_TYPE;
            Element parent = td.Parent;
            int recId = parent.RecId();

            int lastRecId = Q("#rule_detail_list").Child(Q("#rule_detail_list").ChildrenCount - 1).RecId();
            if (recId == lastRecId)
            {
                //默认策略
                Q("#goods_options_list").ForEach(delegate (Element tr)
                {
                    tr.Q("[field='enable']").SetAttr("disabled", "disabled");
                }, "tr:not(.header)");
            }
            else
            {
                Q("#goods_options_list").ForEach(delegate (Element tr)
                {
                    tr.Q("[field='enable']").RemoveAttr("disabled");
                }, "tr:not(.header)");
            }
            Q("#goods_options_list").SetAttr("rec_id", recId);
            // The values are cleared through the rows of the surrounding goods panel element.
            Q("#goods_options_div").ForEach(delegate (Element tr)
            {
                tr.Field("enable").SetValue(false);
                tr.Field("prop1").SetValue(string.Empty);
                tr.Field("prop2").SetValue(string.Empty);
            }, "tr:not(.header)");

            string goodsOptions = parent.GetData("goods_options", string.Empty);
            if (goodsOptions == string.Empty)
            {
                //disable不需要编辑的，保证不会误触
                DisableEnableOptions();
                return;
            }
            IDictionary<string, object> goodsOptionString = (IDictionary<string, object>)JSON.Decode(goodsOptions);
            foreach (string goodsOptionName in goodsOptionNames)
            {
                if (!goodsOptionString.ContainsKey(goodsOptionName))
                {
                    continue;
                }
                IDictionary<string, object> goodsOption = (IDictionary<string, object>)goodsOptionString[goodsOptionName];
                bool enable = goodsOption["enable"].ToBool();
                object propName = goodsOption["prop_name"];
                object relation = goodsOption["relation"];
                object prop1 = goodsOption.ContainsKey("prop1") ? goodsOption["prop1"] : string.Empty;
                object prop2 = goodsOption.ContainsKey("prop2") ? goodsOption["prop2"] : string.Empty;
                Element tr = Q(string.Format("#goods_options_list [value={0}]", goodsOptionName)).Parent;
                tr.Q("[field='enable']").SetValue(enable);
                // Weight and volume restore relation and both bounds, while label and brand
                // restore only prop1.
                if (goodsOptionName == "goods_weight" || goodsOptionName == "goods_volume")
                {
                    tr.Q("[field='relation']").SetValue(relation);
                    tr.Q("[field='prop1']").SetValue(prop1);
                    tr.Q("[field='prop2']").SetValue(prop2);
                }
                else if (goodsOptionName == "goods_label" || goodsOptionName == "goods_brand")
                {
                    tr.Q("[field='prop1']").SetValue(prop1);
                }
                else if (goodsOptionName == "selected_goods")
                {
                    tr.Q("[field='relation']").SetValue(relation);
                    tr.Q("#btn_contain_spec").SetAttr("value", prop1);
                    if (prop1 != null && prop1.ToString() != string.Empty)
                    {
                        tr.Q("[field='prop1']").SetAttr("value", prop1);
                        tr.Q("[field='prop1']").SetValue("*** ***");
                    }
                }
            }
            DisableEnableOptions();
        }

        //阶梯
        [MouseDown("[field='ladder_region_display']")]
        private void OnClickLadderRegionFormula(Element td)
        {
            // Opens the ladder region panel; unlike the condition panels there is no default-row
            // guard and no enable box.
            bool promptParam = OnClickLeftDetailDiv(null);
            if (!promptParam)
            {
                //有问题，直接打断，不再往下执行
                return;
            }
            PopupRightDiv();
            HiddenRightOptionsDiv("ladder_region_div");
            // Every region row shows the unit for the current ladder condition, from
            // GetLadderUnitName.
            string unitName = GetLadderUnitName();
            Q("#ladder_region_list").ForEach(delegate (Element tr)
            {
                tr.Q("#ladder_region_unit").SetValue(unitName);
            }, "tr:not(.header)");

            rightDivType = LADDER_REGION_TYPE;
            Element parent = td.Parent;
            int recId = parent.RecId();
            Q("#ladder_region_list").SetAttr("rec_id", recId);
            Q("#ladder_region_list").ForEach(delegate (Element tr)
            {
                tr.Field("less_value").SetValue(string.Empty);
                tr.Field("max_value").SetValue(string.Empty);
                tr.Field("score").SetValue(string.Empty);
            }, "tr:not(.header)");

            // Stored form is "less-max=score" entries separated by ASCII or full-width commas,
            // e.g. "0-10=1,10-20=2".
            string ladderRegion = parent.GetData("ladder_region", string.Empty);
            if (ladderRegion == string.Empty)
            {
                return;
            }

            string[] ladderRegionArr = ladderRegion.Split('，', ',');
            // Adds template rows when there are more entries than data rows; with 3 entries and
            // one data row (ChildrenCount 2) the loop appends 3 - 2 + 1 = 2 rows.
            if (ladderRegionArr.Count() > Q("#ladder_region_list").ChildrenCount - 1)
            {
                //增加格数
                for (int i = ladderRegionArr.Count() - Q("#ladder_region_list").ChildrenCount + 1, j = 0; j < i; j++)
                {
                    Q("#ladder_region_list").Append(Q("#ladder_region_list_template > tr").Clone());
                }
            }
            int index = 0;
            Q("#ladder_region_list").ForEach(delegate (Element tr)
            {
                // Rows beyond the number of entries keep the empty values set above.
                if (index >= ladderRegionArr.Count())
                {
                    return;
                }
                string ladderRegionValue = ladderRegionArr[index];
                // Splits on the first '-' and the first '='; for "10-20=2" the indexes are 2 and
                // 5, giving less "10", max "20" and score "2".
                int indexOf0 = ladderRegionValue.IndexOf("-");
                int indexOf1 = ladderRegionValue.IndexOf("=");
                Element rangeTd = tr.Child(0);
                Element scoreTd = tr.Child(1);
                rangeTd.Field("less_value").SetValue(ladderRegionValue.Substring(0, indexOf0));
                rangeTd.Field("max_value").SetValue(ladderRegionValue.Substring(indexOf0 + 1, indexOf1 - indexOf0 - 1));
                scoreTd.Field("score").SetValue(ladderRegionValue.Substring(indexOf1 + 1));

                index++;
            }, "tr:not(.header)");
        }

        //公式编辑界面，右侧的条件，只展示一种出来
        private void HiddenRightOptionsDiv(string showOptionDiv)
        {
            // Shows only the child that carries an attribute with the given name, e.g.
            // "trade_options_div", and hides all others.
            for (int i = 0, j = Q("#right_options_div").ChildrenCount; i < j; i++)
            {
                Element child = Q("#right_options_div").Child(i);
                if (!child.AttrExists(showOptionDiv))
                {
                    child.SetStyleAttr("display", "none");
                }
                else
                {
                    child.SetStyleAttr("display", "block");
                }
            }
        }

        //删除规则目录
        [Click("#btn_deleted_detail")]
        private void OnClickDeletedDetail()
        {
            // Ids of the checked rows are read first to refuse an empty selection or one that
            // includes the default row, before confirming.
            List<int> recIdList = Q("#rule_detail_list").SelectedRowsId(false);
            if (recIdList == null || recIdList.Count == 0)
            {
                Alert("请先选择策略明细!");
                return;
            }
            foreach (int recId in recIdList)
            {
                //如果包含默认策略
                int lastRecId = Q("#rule_detail_list").Child(Q("#rule_detail_list").ChildrenCount - 1).RecId();
                if (recId == lastRecId)
                {
                    Alert("不允许删除默认策略明细");
                    return;
                }
            }

            if (!Confirm("确定删除所选策略明细吗？"))
            {
                return;
            }
            List<Element> deletedList = new List<Element>();
            // Only rows with a positive id are recorded for deletion in the database; every
            // deleted row also drops its pending edits, so the save does not resend them.
            Q("#rule_detail_list").ForEach(delegate (Element row)
            {
                if (row.RecId() > 0)
                {
                    deletedDetailRecIdList.Add(row.RecId());
                }
                modifyGoodsOptionList.Remove(row.RecId());
                modifyLadderRegionList.Remove(row.RecId());
                modifyPicklistGoodsLadderOptionList.Remove(row.RecId());
                modifyPicklistOptionList.Remove(row.RecId());
                modifyScoreFormulaList.Remove(row.RecId());
                modifySupplyTradeOptionList.Remove(row.RecId());
                modifyTradeOptionList.Remove(row.RecId());
                deletedList.Add(row);
                // A panel still bound to a deleted row is unbound, so the next commit does not
                // write into a row that no longer exists.
                if (Q("#supply_trade_options_list").Attr("rec_id").ToInteger() == row.RecId())
                {
                    //正在编辑的行列，直接先移除显示掉
                    Q("#supply_trade_options_list").RemoveAttr("rec_id");
                }
                if (Q("#trade_options_list").Attr("rec_id").ToInteger() == row.RecId())
                {
                    //正在编辑的行列，直接先移除显示掉
                    Q("#trade_options_list").RemoveAttr("rec_id");
                }
                if (Q("#picklist_options_list").Attr("rec_id").ToInteger() == row.RecId())
                {
                    //正在编辑的行列，直接先移除显示掉
                    Q("#picklist_options_list").RemoveAttr("rec_id");
                }
                if (Q("#picklist_goods_ladder_options_list").Attr("rec_id").ToInteger() == row.RecId())
                {
                    //正在编辑的行列，直接先移除显示掉
                    Q("#picklist_goods_ladder_options_list").RemoveAttr("rec_id");
                }
                if (Q("#goods_options_list").Attr("rec_id").ToInteger() == row.RecId())
                {
                    //正在编辑的行列，直接先移除显示掉
                    Q("#goods_options_list").RemoveAttr("rec_id");
                }
                if (Q("#ladder_region_list").Attr("rec_id").ToInteger() == row.RecId())
                {
                    //正在编辑的行列，直接先移除显示掉
                    Q("#ladder_region_list").RemoveAttr("rec_id");
                }
                if (Q("#score_formula_div").Attr("rec_id").ToInteger() == row.RecId())
                {
                    //正在编辑的行列，直接先移除显示掉
                    Q("#score_formula_div").RemoveAttr("rec_id");
                }
            }, "tr:not(.header):checked");
            // Rows are destroyed after the ForEach finishes, so the walk over checked rows is not
            // disturbed.
            deletedList.ForEach(delegate (Element e)
            {
                e.Destroy();
            });

        }

        //新增阶梯
        [Click("#btn_new_region")]
        private void OnClickNewRegion(Element e)
        {
            // New region rows are appended at the end with the unit of the current ladder
            // condition.
            string unitName = GetLadderUnitName();
            Element newRegionRow = Q("#ladder_region_list_template > tr").Clone();
            Q("#ladder_region_list").Append(newRegionRow);
            newRegionRow.Q("#ladder_region_unit").SetValue(unitName);
        }

        /// <summary>
        /// 单位计算方式修改
        /// </summary>
        /// <returns></returns>
        private string GetLadderUnitName()
        {
            // Maps the ladder condition to the unit shown beside region bounds; an unknown
            // condition falls back to the same unit as the goods-number condition.
            int ladderCondition = Q("#ladder_rule_info #ladder_condition").IntegerValue;
            string unitName = "个";
            if (ladderCondition == LADDER_CONDITION_GOODS_NUM)
            {
                unitName = "个";
            }
            else if (ladderCondition == LADDER_CONDITION_GOODS_SPECIES_NUM)
            {
                unitName = "种";
            }
            else if (ladderCondition == LADDER_CONDITION_GOODS_WEIGHT)
            {
                unitName = "kg";
            }
            else if (ladderCondition == LADDER_CONDITION_ORDER_NUM)
            {
                unitName = "单";
            }
            else if (ladderCondition == LADDER_CONDITION_TOTAL_AMOUNT)
            {
                unitName = "元";
            }
            return unitName;
        }

        //删除阶梯
        [Click("#btn_deleted_region")]
        private void OnClickDeletedRegion(Element e)
        {
            // Three parents up from the button is the region row; its fields are emptied and then
            // the row is destroyed.
            Element tr = e.Parent.Parent.Parent;
            tr.Field("less_value").SetValue(string.Empty);
            tr.Field("max_value").SetValue(string.Empty);
            tr.Field("score").SetValue(string.Empty);
            tr.Destroy();
        }

        //重新加载规则之前，删除之前的规则
        private void DeletedAllRuleDetail()
        {
            // Stored rows are only recorded for deletion here and are not destroyed; unsaved rows
            // (id 0 or less) are destroyed, and all pending per-row edits are cleared.
            IEnumerable<Element> rows = Q("#rule_detail_list").Rows();
            List<Element> deletedRows = new List<Element>();
            foreach (Element tr in rows)
            {
                if (tr.RecId() > 0)
                {
                    //删除规则优先
                    deletedDetailRecIdList.Add(tr.RecId());
                }
                else
                {
                    deletedRows.Add(tr);
                }
            }
            deletedRows.ForEach(delegate (Element e)
            {
                e.Destroy();
            });
            modifyGoodsOptionList.Clear();
            modifyLadderRegionList.Clear();
            modifyPicklistGoodsLadderOptionList.Clear();
            modifyPicklistOptionList.Clear();
            modifyScoreFormulaList.Clear();
            modifySupplyTradeOptionList.Clear();
            modifyTradeOptionList.Clear();
        }

        //选择规格
        [Click("#btn_contain_spec")]
        private void OnClickContainSpec(Element e)
        {
            // The button's value attribute holds the chosen spec ids as a comma list, e.g. "3,7";
            // empty pieces are dropped and int.Parse throws on any non-numeric piece.
            string value = e.Attr("value");
            string[] recIds = value == null
                ? null
                : value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<int> idsList = new List<int>();
            if (recIds != null)
            {
                foreach (string id in recIds)
                {
                    idsList.Add(int.Parse(id));
                }
            }
            // Opens the spec picker with multiple choice and an empty result allowed, preselecting
            // the current ids.
            GoodsSpecSelectParams specParams = new GoodsSpecSelectParams();
            specParams.Multiple = true;
            specParams.SpecIds = idsList;
            specParams.AllowEmpty = true;
            specParams.IsFlowChart = true;
            // On OK, the masked marker or an empty text goes into the edit field, and the id list
            // goes into both the button and the row's prop1 value attribute, which
            // CollectConditionDetail reads.
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, specParams) == IDOK)
            {
                Q("#contain_spec_edit").SetValue(specParams.SpecIds.Count == 0 ? string.Empty : "*** ***");
                e.SetAttr("value", string.Join(",", specParams.SpecIds));
                e.Parent.Parent.Q("[field='prop1']").SetAttr("value", string.Join(",", specParams.SpecIds));
            }
        }

        //保存
        [Click("#btn_save")]
        private void OnClickSaveDetail()
        {
            //保存之前先走多一次右侧面板关闭的触发逻辑。
            bool promptParam = OnClickLeftDetailDiv(null);
            // The open panel is committed first, so its latest values are in the dictionaries; a
            // failed commit stops the save.
            if (!promptParam)
            {
                //有问题，直接打断，不再往下执行
                return;
            }

            // A row whose last cell is blank records an empty ladder region or an empty formula
            // dictionary, so a cleared value is sent instead of being skipped.
            Q("#rule_detail_list").ForEach(delegate (Element tr)
            {
                Element endChild = tr.Child(tr.ChildrenCount - 1);
                if (endChild.StringValue.Trim() == string.Empty)
                {
                    string field = endChild.Attr("field");
                    if (field == "ladder_region_display")
                    {
                        modifyLadderRegionList[tr.RecId()] = string.Empty;
                    }
                    else if (field == "score_formula_display")
                    {
                        modifyScoreFormulaList[tr.RecId()] = new Dictionary<string, object>();
                    }
                }
            }, "tr:not(.header)");


            // Counts rows whose cells between the first and the last are all empty; the default
            // row has the message in cell 1, so it is not counted, while a new row without
            // conditions is.
            int defaultScoreRuleCount = 0;
            Q("#rule_detail_list").ForEach(delegate (Element tr)
            {
                bool notDefaultScore = true;
                for (int i = 1, j = tr.ChildrenCount - 1; i < j; i++)
                {
                    //除去最后列，前面列不能有一个有值，就是默认策略
                    if (tr.Child(i).StringValue != string.Empty)
                    {
                        notDefaultScore = false;
                    }
                }
                if (notDefaultScore)
                {
                    defaultScoreRuleCount += 1;
                }

            }, "tr:not(.header)");
            // Any counted row blocks the save with an alert.
            if (defaultScoreRuleCount >= 1)
            {
                Alert("只能允许一条策略明细，不包含任何条件");
                return;
            }
            IDictionary<string, object> detailParams = new Dictionary<string, object>();

            if ("block" == Q("#ladder_rule_info").StyleAttr("display"))
            {
                // Header values come from the ladder block's editable inputs, with fields marked
                // not_update or not_insert left out.
                detailParams = Q("#ladder_rule_info").Inputs("[field]:not([not_update]):not([not_insert])");
                // employee_type is first taken from the supply select and replaced by the stockout
                // select when that one is shown.
                detailParams["employee_type"] = Q("#ladder_rule_info #suppply_employee_type [field=employee_type]").GetValue();
                if ("block" == Q("#ladder_rule_info #stockout_employee_type").StyleAttr("display"))
                {
                    detailParams["employee_type"] = Q("#ladder_rule_info #stockout_employee_type [field=employee_type]").GetValue();
                }
                // The ladder header adds the checked algorithm, the goods-ladder flag, the rule id
                // and is_disabled, which is filled from the is_open control.
                int algorithmId = Q("[name='algorithm_id']:checked").AttrInt("value");
                detailParams["algorithm_id"] = algorithmId;
                detailParams["is_goods_ladder"] = Q("#is_goods_ladder").GetValue().ToBool();
                detailParams["rec_id"] = args.ruleId;
                detailParams["is_disabled"] = Q("#ladder_rule_info #is_open").GetValue().ToBool();
            }
            else
            {
                // The non-ladder header gets the same employee type rule, the rule id and
                // is_disabled, but no algorithm or goods-ladder values.
                detailParams = Q("#non_ladder_rule_info").Inputs("[field]:not([not_update]):not([not_insert])");
                detailParams["employee_type"] = Q("#non_ladder_rule_info #suppply_employee_type [field=employee_type]").GetValue();

                if ("block" == Q("#non_ladder_rule_info #stockout_employee_type").StyleAttr("display"))
                {
                    detailParams["employee_type"] = Q("#non_ladder_rule_info #stockout_employee_type [field=employee_type]").GetValue();
                }
                detailParams["rec_id"] = args.ruleId;
                detailParams["is_disabled"] = Q("#non_ladder_rule_info #is_open").GetValue().ToBool();
            }

            //修改优先级
            List<object> priorityList = ModifiyPriority();

            // A new rule is inserted with header and per-row changes only; an existing rule also
            // sends deleted ids and changed priorities.
            if (args.ruleId == 0)
            {
                DB.Call("setting.strategy.PerformanceStrategy.insert", detailParams, modifyTradeOptionList
                    , modifyPicklistOptionList, modifyGoodsOptionList, modifySupplyTradeOptionList
                    , modifyPicklistGoodsLadderOptionList,
                          modifyScoreFormulaList, modifyLadderRegionList);
            }
            else
            {
                DB.Call("setting.strategy.PerformanceStrategy.modify", args.ruleId, detailParams
                    , deletedDetailRecIdList, modifyTradeOptionList, modifyPicklistOptionList,
                modifyGoodsOptionList, modifySupplyTradeOptionList, modifyPicklistGoodsLadderOptionList,
                modifyScoreFormulaList, modifyLadderRegionList, priorityList);
            }
            Alert("保存成功");
        }

        //修改优先级级修改了的
        private List<object> ModifiyPriority()
        {
            // Collects (rec id, priority) pairs from rows marked changed by the move buttons;
            // priority defaults to 0 when the row has none.
            List<object> detailParams = new List<object>();
            Q("#rule_detail_list").ForEach(delegate (Element element)
            {
                int recId = element.RecId();
                int priority = element.GetData("priority", 0);
                detailParams.Add(new Tuple<int, int>(recId, priority));
            }, "tr[changed]");
            return detailParams;
        }

        //加载：交货单的选择条件
        private void LoadTradeOptions(IDictionary<string, object> conditionDetailCollect)
        {
            // Each Load* method walks the data rows of its panel, if the panel exists, and adds
            // every enabled row to the given dictionary keyed by prop name.
            if (Q("#trade_options_list") != null)
            {
                Q("#trade_options_list").ForEach(delegate (Element element)
                {
                   CollectConditionDetail(conditionDetailCollect, element, "enable", "trade_options", "prop_name"
                       , "relation", "prop1", "prop2");
                }, "tr:not(.header)");
            }
        }

        //加载：补货单的选择条件
        private void LoadSuppplyTradeOptions(IDictionary<string, object> conditionDetailCollect)
        {
            if (Q("#supply_trade_options_list") != null)
            {
                Q("#supply_trade_options_list").ForEach(delegate (Element element)
                {
                   CollectConditionDetail(conditionDetailCollect, element, "enable", "supply_trade_options", "prop_name"
                       , "relation", "prop1", "prop2");
                }, "tr:not(.header)");
            }
        }

        //加载：波次集合的选择条件
        private void LoadPicklistOptions(IDictionary<string, object> conditionDetailCollect)
        {
            if (Q("#picklist_options_list") != null)
            {
                Q("#picklist_options_list").ForEach(delegate (Element element)
                {
                   CollectConditionDetail(conditionDetailCollect, element, "enable", "picklist_options", "prop_name"
                       , "relation", "prop1", "prop2");
                }, "tr:not(.header)");
            }
        }

        //加载：波次商品阶梯的选择条件
        private void LoadPicklistGoodsLadderOptions(IDictionary<string, object> conditionDetailCollect)
        {
            if (Q("#picklist_goods_ladder_options_list") != null)
            {
                Q("#picklist_goods_ladder_options_list").ForEach(delegate (Element element)
                {
                   CollectConditionDetail(conditionDetailCollect, element, "enable", "picklist_goods_ladder_options"
                       , "prop_name", "relation", "prop1", "prop2");
                }, "tr:not(.header)");
            }
        }

        //加载：商品选择条件
        private void LoadGoodsOptions(IDictionary<string, object> conditionDetailCollect)
        {
            if (Q("#goods_options_list") != null)
            {
                Q("#goods_options_list").ForEach(delegate (Element element)
                {
                   CollectConditionDetail(conditionDetailCollect, element, "enable", "goods_options", "prop_name", "relation"
                       , "prop1", "prop2");
                }, "tr:not(.header)");
            }
        }

        /// <summary>
        /// 收集选择条件，按prop_name存入集合
        /// </summary>
        /// <param name="fields"></param>
        private void CollectConditionDetail(IDictionary<string, object> conditionDetailCollect, Element tr
            , params string[] fields)
        {
            // The field names are sorted so Array.BinarySearch below can test membership; the
            // search relies on sorted input.
            Array.Sort(fields);
            string key = string.Empty;
            Dictionary<string, object> data = new Dictionary<string, object>();
            // Rows with the enable box unchecked are skipped, so their key is absent from the
            // collected conditions.
            bool isable = tr.Field("enable").BoolValue;
            if (isable)
            {
                //验证通不通过
                string errorMsg = checkOptions(tr);
                if (!errorMsg.Equals(string.Empty))
                {
                    Alert(errorMsg);
                    return;
                }

                // Selected-goods rows store prop1 from the value attribute, where the spec ids are
                // kept, not from the masked text.
                if (tr.AttrExists("selected_goods"))
                {
                    //指定商品
                    tr.ForEach(delegate (Element e)
                    {
                        string field = e.Attr("field");
                        if (!string.IsNullOrEmpty(field) && Array.BinarySearch(fields, field) >= 0)
                        {
                            if (field == "prop_name")
                            {
                                data[field] = e.Value;
                                key = e.Attr("value");
                            }
                            else if (field == "prop1")
                            {
                                data[field] = e.Attr("value");
                            }
                            else
                            {
                                data[field] = e.Value;
                            }
                        }
                        return false;
                    }, "[field]");//value是string类型
                }
                else if (tr.AttrExists("equation_tr"))
                {
                    tr.ForEach(delegate (Element e)
                    {
                        string field = e.Attr("field");
                        if (!string.IsNullOrEmpty(field) && Array.BinarySearch(fields, field) >= 0)
                        {
                            if (field.Equals("prop_name"))
                            {
                                data[field] = e.Value;
                                key = e.Attr("value");
                            }
                            else if (field.Equals("prop1") || field.Equals("prop2"))
                            {
                                if (e.Value.ToString() != string.Empty)
                                {
                                    data[field] = Math.Round(e.Value.ToDecimal(), 2);
                                }
                            }
                            else
                            {
                                data[field] = e.Value;
                            }
                        }
                        return false;
                    }, "[field]");//值是decimal类型
                }
                else
                {
                    //其它类型:仓库，分组标签等
                    tr.ForEach(delegate (Element e)
                    {
                        string field = e.Attr("field");
                        if (!string.IsNullOrEmpty(field) && Array.BinarySearch(fields, field) >= 0)
                        {
                            if (field == "prop_name")
                            {
                                data[field] = e.Value;
                                key = e.Attr("value");
                            }
                            else
                            {
                                data[field] = e.Value;
                            }
                        }
                        return false;
                    }, "[field]");//value是string类型
                }
                // The key is the prop_name element's value attribute, e.g. goods_total_weight,
                // matching the keys the panel loaders look up.
                conditionDetailCollect[key] = data;
            }
        }

        //加载明细发生的事件
        [MouseDown("#left_detail_div,#right_options_div #container,#right_options_div")]
        private bool OnClickLeftDetailDiv(Element target)
        {
            // Runs on mouse-down in the detail list and right panels, and is called with null
            // before a panel opens and before save; returns false only when the commit failed.
            try
            {
                // Clicks in the formula container are ignored, so editing tokens does not commit
                // the formula on every click.
                if (target != null && target.Attr("id") == "container")
                {
                    return true;
                }
                if (rightDivType == TRADE_CONTION_TYPE)
                {
                    // A rec_id of 0 or absent means the panel is not bound to any row, so there is
                    // nothing to commit.
                    int selectRecId = Q("#trade_options_list").Attr("rec_id").ToInteger();
                    if (selectRecId == 0)
                    {
                        //初始值
                        return true;
                    }
                    // The default row never takes conditions, so its panel is not read back.
                    int lastRecId = Q("#rule_detail_list").Child(Q("#rule_detail_list").ChildrenCount - 1).RecId();
                    if (selectRecId == lastRecId)
                    {
                        //最后默认策略，不加载条件
                        return true;
                    }
                    //修改数据项
                    IDictionary<string, object> tradeOptionDetailCollect = new Dictionary<string, object>();
                    LoadTradeOptions(tradeOptionDetailCollect);
                    // The freshly collected dictionary replaces any earlier pending conditions for
                    // that row.
                    modifyTradeOptionList[selectRecId] = tradeOptionDetailCollect;
                    // The display text is produced by a DB call from the collected conditions; the
                    // last argument is false here and for supply and goods, true for both picklist
                    // panels.
                    object displayName = DB.Call("setting.strategy.PerformanceStrategy.getConditionDisplayName"
                        , tradeOptionDetailCollect, false);
                    Q("#rule_detail_list").ForEach(delegate (Element tr)
                    {
                        if (tr.RecId() == selectRecId)
                        {
                            tr.Field("trade_options_display").SetValue(displayName);
                            // The same dictionary is stored on the row as JSON, which the panel
                            // loaders decode when the cell is clicked again.
                            tr.SetData("trade_options", JSON.Stringify(tradeOptionDetailCollect));
                        }
                    }, "tr:not(.header)");
                }
                else if (rightDivType == SUPPLY_TRADE_CONTION_TYPE)
                {
                    int selectRecId = Q("#supply_trade_options_list").Attr("rec_id").ToInteger();
                    if (selectRecId == 0)
                    {
                        //初始值
                        return true;
                    }
                    int lastRecId = Q("#rule_detail_list").Child(Q("#rule_detail_list").ChildrenCount - 1).RecId();
                    if (selectRecId == lastRecId)
                    {
                        //最后默认策略，不加载条件
                        return true;
                    }
                    //修改数据项
                    IDictionary<string, object> supplyTradeOptionDetailCollect = new Dictionary<string, object>();
                    LoadSuppplyTradeOptions(supplyTradeOptionDetailCollect);
                    modifySupplyTradeOptionList[selectRecId] = supplyTradeOptionDetailCollect;
                    object displayName = DB.Call("setting.strategy.PerformanceStrategy.getConditionDisplayName"
                        , supplyTradeOptionDetailCollect, false);
                    Q("#rule_detail_list").ForEach(delegate (Element tr)
                    {
                        if (tr.RecId() == selectRecId)
                        {
                            tr.Field("supply_trade_options_display").SetValue(displayName);
                            tr.SetData("supply_trade_options", JSON.Stringify(supplyTradeOptionDetailCollect));
                        }
                    }, "tr:not(.header)");
                }
                else if (rightDivType == PICKLIST_CONTION_TYPE)
                {
                    int selectRecId = Q("#picklist_options_list").Attr("rec_id").ToInteger();
                    if (selectRecId == 0)
                    {
                        //初始值
                        return true;
                    }
                    int lastRecId = Q("#rule_detail_list").Child(Q("#rule_detail_list").ChildrenCount - 1).RecId();
                    if (selectRecId == lastRecId)
                    {
                        //最后默认策略，不加载条件
                        return true;
                    }
                    //修改数据项
                    IDictionary<string, object> picklistOptionDetailCollect = new Dictionary<string, object>();
                    LoadPicklistOptions(picklistOptionDetailCollect);
                    modifyPicklistOptionList[selectRecId] = picklistOptionDetailCollect;
                    object displayName = DB.Call("setting.strategy.PerformanceStrategy.getConditionDisplayName"
                        , picklistOptionDetailCollect, true);
                    Q("#rule_detail_list").ForEach(delegate (Element tr)
                    {
                        if (tr.RecId() == selectRecId)
                        {
                            tr.Field("picklist_options_display").SetValue(displayName);
                            tr.SetData("picklist_options", JSON.Stringify(picklistOptionDetailCollect));
                        }
                    }, "tr:not(.header)");
                }
                else if (rightDivType == PICKLIST_GOODS_LADDER_CONTION_TYPE)
                {
                    //波次，商品阶梯SKU、数量
                    int selectRecId = Q("#picklist_goods_ladder_options_list").Attr("rec_id").ToInteger();
                    if (selectRecId == 0)
                    {
                        //初始值
                        return true;
                    }
                    int lastRecId = Q("#rule_detail_list").Child(Q("#rule_detail_list").ChildrenCount - 1).RecId();
                    if (selectRecId == lastRecId)
                    {
                        //最后默认策略，不加载条件
                        return true;
                    }
                    //修改数据项
                    IDictionary<string, object> picklistOptionDetailCollect = new Dictionary<string, object>();
                    LoadPicklistGoodsLadderOptions(picklistOptionDetailCollect);
                    modifyPicklistGoodsLadderOptionList[selectRecId] = picklistOptionDetailCollect;
                    object displayName = DB.Call("setting.strategy.PerformanceStrategy.getConditionDisplayName"
                        , picklistOptionDetailCollect, true);
                    Q("#rule_detail_list").ForEach(delegate (Element tr)
                    {
                        if (tr.RecId() == selectRecId)
                        {
                            tr.Field("picklist_goods_ladder_options_display").SetValue(displayName);
                            // The goods-ladder conditions are written to the picklist_options data
                            // key, the same key its loader reads.
                            tr.SetData("picklist_options", JSON.Stringify(picklistOptionDetailCollect));
                        }
                    }, "tr:not(.header)");
                }
                else if (rightDivType == GOODS_CONTION_TYPE)
                {
                    int selectRecId = Q("#goods_options_list").Attr("rec_id").ToInteger();
                    if (selectRecId == 0)
                    {
                        //初始值
                        return true;
                    }
                    int lastRecId = Q("#rule_detail_list").Child(Q("#rule_detail_list").ChildrenCount - 1).RecId();
                    if (selectRecId == lastRecId)
                    {
                        //最后默认策略，不加载条件
                        return true;
                    }
                    //修改数据项
                    IDictionary<string, object> goodsOptionDetailCollect = new Dictionary<string, object>();
                    LoadGoodsOptions(goodsOptionDetailCollect);
                    modifyGoodsOptionList[selectRecId] = goodsOptionDetailCollect;
                    object displayName = DB.Call("setting.strategy.PerformanceStrategy.getConditionDisplayName"
                        , goodsOptionDetailCollect, false);
                    Q("#rule_detail_list").ForEach(delegate (Element tr)
                    {
                        if (tr.RecId() == selectRecId)
                        {
                            tr.Field("goods_options_display").SetValue(displayName);
                            tr.SetData("goods_options", JSON.Stringify(goodsOptionDetailCollect));
                        }
                    }, "tr:not(.header)");
                }
                else if (rightDivType == LADDER_REGION_TYPE)
                {
                    // Ladder regions have no default-row guard; an unbound panel still commits
                    // nothing.
                    int selectRecId = Q("#ladder_region_list").Attr("rec_id").ToInteger();
                    if (selectRecId == 0)
                    {
                        //初始值
                        return true;
                    }
                    StringBuilder sb1 = new StringBuilder();
                    try
                    {
                        //先对list进行排序
                        List<Element> lessValueList = new List<Element>();
                        // Rows are sorted by less_value ascending, so the stored string lists
                        // regions from low to high; e.g. rows (10,20,2) and (0,10,1) become
                        // "0-10=1,10-20=2".
                        Q("#ladder_region_list").ForEach(delegate (Element tr)
                        {
                            lessValueList.Add(tr);
                        }, "tr:not(.header)");
                        lessValueList.Sort(delegate (Element left, Element right)
                        {
                            decimal leftLess = left.Child(0).Field("less_value").DecimalValue;
                            decimal rightLess = right.Child(0).Field("less_value").DecimalValue;
                            if (leftLess > rightLess)
                            {
                                return 1;
                            }
                            else if (leftLess < rightLess)
                            {
                                return -1;
                            }
                            return 0;
                        });
                        int rowNumber = 1;
                        lessValueList.ForEach(delegate (Element tr)
                        {
                            Element rangeTd = tr.Child(0);
                            Element scoreTd = tr.Child(1);
                            // A row whose three fields are all empty is left out without a
                            // message.
                            if (rangeTd.Field("less_value").GetValue() == null
                                && rangeTd.Field("max_value").GetValue() == null
                                && scoreTd.Field("score").GetValue() == null
                                || (string.Empty == rangeTd.Field("less_value").StringValue
                                && string.Empty == rangeTd.Field("max_value").StringValue
                                && string.Empty == scoreTd.Field("score").StringValue))
                            {
                                return;
                            }
                            // A row with a missing field or with less above max shows an alert
                            // naming its position and is left out of the string.
                            if (rangeTd.Field("less_value").GetValue() == null
                              || rangeTd.Field("max_value").GetValue() == null
                              || scoreTd.Field("score").GetValue() == null
                              || string.Empty == rangeTd.Field("less_value").StringValue
                              || string.Empty == rangeTd.Field("max_value").StringValue
                              || string.Empty == scoreTd.Field("score").StringValue
                              || rangeTd.Field("less_value").DecimalValue > rangeTd.Field("max_value").DecimalValue)
                            {
                                Alert("阶梯区间，第" + rowNumber + "行，格式不对，存在未填写或最小值大于最大值或格式不正确");
                                return;
                            }
                            // Values are rounded to 2 decimals both in the string and back in the
                            // fields, so the shown values match what is stored.
                            sb1.Append(Math.Round(rangeTd.Field("less_value").GetValue().ToDecimal(), 2));
                            sb1.Append("-");
                            sb1.Append(Math.Round(rangeTd.Field("max_value").GetValue().ToDecimal(), 2));
                            sb1.Append("=");
                            sb1.Append(Math.Round(scoreTd.Field("score").GetValue().ToDecimal(), 2));
                            sb1.Append(",");
                            rangeTd.Field("less_value").SetValue(Math.Round(rangeTd.Field("less_value").GetValue().ToDecimal(), 2));
                            rangeTd.Field("max_value").SetValue(Math.Round(rangeTd.Field("max_value").GetValue().ToDecimal(), 2));
                            scoreTd.Field("score").SetValue(Math.Round(scoreTd.Field("score").GetValue().ToDecimal(), 2));
                            rowNumber++;
                        });

                    }
                    catch (FormatException)
                    {
                        Alert("数据格式有误", true);
                        return false;
                    }
                    string ladderRegionStr = sb1.ToString();
                    // Drops the trailing comma left by the last appended entry.
                    ladderRegionStr = ladderRegionStr.Length > 0 ? ladderRegionStr.Substring(0, ladderRegionStr.Length - 1) : ladderRegionStr;
                    modifyLadderRegionList[selectRecId] = ladderRegionStr;
                    // The region display text comes from a DB call that also receives the current
                    // ladder condition.
                    object displayLadderRegionStr = DB.Call("setting.strategy.PerformanceStrategy.getLadderRegionDisplayName"
                        , ladderRegionStr, Q("#ladder_rule_info #ladder_condition").IntegerValue);
                    Q("#rule_detail_list").ForEach(delegate (Element tr)
                    {
                        if (tr.RecId() == selectRecId)
                        {
                            tr.Field("ladder_region_display").SetValue(displayLadderRegionStr);
                            tr.SetData("ladder_region", ladderRegionStr);
                        }
                    }, "tr:not(.header)");
                }
                else if (rightDivType == SCORE_FORMULA_TYPE)
                {
                    int selectRecId = Q("#score_formula_div").Attr("rec_id").ToInteger();
                    if (selectRecId == 0)
                    {
                        //初始值
                        return true;
                    }
                    // Serializes the root-level token divs: num tokens give their decimal value,
                    // str tokens are quoted with inner quotes escaped, and others give their v,
                    // padded with spaces when marked sp; e.g. goods_count, *, 1.2 yields
                    // "goods_count*1.2".
                    StringBuilder sb = new StringBuilder();
                    container.ForEach(delegate (Element e)
                    {
                        string v = e.Attr("v");
                        switch (v)
                        {
                            case "num":
                                sb.Append(e.DecimalValue.ToString());
                                break;
                            case "str":
                                sb.Append('"');
                                sb.Append(e.StringValue.Replace("\"", "\\\""));
                                sb.Append('"');
                                break;
                            default:
                                if (e.AttrExists("sp"))
                                {
                                    sb.Append(' ');
                                    sb.Append(v);
                                    sb.Append(' ');
                                }
                                else
                                {
                                    sb.Append(v);
                                }
                                break;
                        }
                    }, ":root > div");
                    string formulaString = sb.ToString();
                    // The formula is checked by a DB call before it is stored; an exception there
                    // reaches the outer catch, shows an alert and returns false.
                    DB.Call("setting.strategy.PerformanceStrategy.checkScoreFormula", formulaString);
                    // The field palette is rebuilt and used to turn field keys into readable names
                    // for the row's display cell.
                    List<FormulaField> customFields = RedrawCustomFields();
                    string readable = ToReadableFormula(formulaString, customFields);

                    Dictionary<string, string> scoreFormula = new Dictionary<string, string>();
                    scoreFormula["score_formula"] = formulaString;
                    scoreFormula["display"] = readable;
                    // Pending formula data holds both the raw formula and its readable form.
                    modifyScoreFormulaList[selectRecId] = scoreFormula;
                    Q("#rule_detail_list").ForEach(delegate (Element tr)
                    {
                        if (tr.RecId() == selectRecId)
                        {
                            tr.Field("score_formula_display").SetValue(readable);
                            tr.SetData("score_formula", formulaString);
                        }
                    }, "tr:not(.header)");
                }
            }
            catch (Exception ex)
            {
                // Any exception in a commit is shown in full and reported as a failure to the
                // caller.
                Alert(ex.ToString());
                return false;
            }
            return true;
        }


        //检查选项是否符合标准
        private string checkOptions(Element tr)
        {
            // Returns an error text for an invalid enabled row and an empty string when it passes;
            // CollectConditionDetail tests the result with Equals.
            if (tr.AttrExists("equation_tr"))
            {
                int relation = tr.Q("[field='relation']").GetValue().ToInteger();
                object prop1 = tr.Q("[field='prop1']").GetValue();
                object prop2 = tr.Q("[field='prop2']").GetValue();
                object propName = tr.Q("[field='prop_name']").GetValue();
                try
                {
                    // Relation 6 is the range case, which needs both bounds, both non-negative,
                    // and prop1 below prop2; e.g. 5 and 5 fail, 5 and 8 pass.
                    if (relation == 6)
                    {
                        //区间
                        if (prop1 == null || prop2 == null || prop1.ToString().Length == 0
                            || prop2.ToString().Length == 0 || prop1.ToDecimal() < 0 || prop2.ToDecimal() < 0
                            || prop1.ToDecimal() >= prop2.ToDecimal())
                        {
                            return propName + "，设置格式不对";
                        }
                    }
                    else if (prop1 == null || prop1.ToString().Length == 0 || prop1.ToDecimal() < 0)
                    {
                        //其它关系
                        return propName + "，设置格式不对";
                    }
                }
                catch (FormatException)
                {
                    return propName + "，设置格式不对";
                }
            }
            else if (tr.AttrExists("select_tr"))
            {
                // Select rows only need a non-empty prop1.
                object prop1 = tr.Q("[field='prop1']").GetValue();
                string propName = tr.Q("[field='prop_name']").GetValue().ToString();
                if (prop1 == null || prop1.ToString().Length == 0)
                {
                    return propName + "，设置格式不对";
                }
            }
            else if (tr.AttrExists("appoint_exclude_tr"))
            {
                //appoint_exclude_tr
                string prop1 = tr.Q("#btn_contain_spec").Attr("value");
                string propName = tr.Q("[field='prop_name']").GetValue().ToString();
                if (prop1 == null || prop1.ToString().Length == 0)
                {
                    return propName + "，设置格式不对";
                }
            }
            return string.Empty;
        }


        //向上移动策略
        [Click("#btn_up_move")]
        private void OnClickMoveUp()
        {
            // Works on the single checked row; nothing is done when no row is checked.
            Element checkedTrEle = Q("#rule_detail_list> tr:checked");

            if (checkedTrEle == null)
            {
                Alert("请选择行！");
                return;
            }
            //如果包含默认策略
            int lastRecId = Q("#rule_detail_list").Child(Q("#rule_detail_list").ChildrenCount - 1).RecId();
            // The default row stays last, so it cannot be moved.
            if (checkedTrEle.RecId() == lastRecId)
            {
                Alert("默认策略明细不允许移动！");
                return;
            }
            Element prevTrEle = checkedTrEle.Prev();
            // A previous row at index 0 is the header, so the top data row does not move up.
            if (prevTrEle == null || prevTrEle.Index < 1)
            {
                return;
            }
            // Both rows must already be saved (positive ids), since only stored rows are sent with
            // priorities.
            if (prevTrEle.RecId() <= 0 || checkedTrEle.RecId() <= 0)
            {
                Alert("未保存明细不允许移动！");
                return;
            }
            // The two rows trade priority values and are marked changed, so ModifiyPriority sends
            // both; e.g. priorities 5 and 3 become 3 and 5.
            int lastPriority = prevTrEle.GetData("priority", 0);
            prevTrEle.SetAttr("changed", true).SetData("priority", checkedTrEle.GetData("priority", 0));
            checkedTrEle.SetAttr("changed", true).SetData("priority", lastPriority);
            // Swaps the rows on screen to match the exchanged priorities, then refreshes the
            // table.
            checkedTrEle.Swap(prevTrEle);
            Q("#rule_detail_list").Update(true);
        }

        //向下移动策略
        [Click("#btn_down_move")]
        private void OnClickMoveDown()
        {
            Element checkedTrEle = Q("#rule_detail_list> tr:checked");

            if (checkedTrEle == null)
            {
                Alert("请选择行！");
                return;
            }

            Element nextTrEle = checkedTrEle.Next();
            if (nextTrEle == null)
            {
                return;
            }
            //如果包含默认策略
            int lastRecId = Q("#rule_detail_list").Child(Q("#rule_detail_list").ChildrenCount - 1).RecId();
            // A move down onto the default row is refused, which keeps the default rule at the
            // bottom.
            if (nextTrEle.RecId() == lastRecId)
            {
                Alert("默认策略明细不允许移动！");
                return;
            }
            if (nextTrEle.RecId() <= 0 || checkedTrEle.RecId() <= 0)
            {
                Alert("未保存明细不允许移动！");
                return;
            }
            // Same exchange of priorities and changed marks as moving up.
            int lastPriority = nextTrEle.GetData("priority", 0);
            nextTrEle.SetAttr("changed", true).SetData("priority", checkedTrEle.GetData("priority", 0));
            checkedTrEle.SetAttr("changed", true).SetData("priority", lastPriority);
            checkedTrEle.Swap(nextTrEle);
            Q("#rule_detail_list").Update(true);
        }

        /// <summary>
        /// 计算公式
        /// </summary>
        /// <param name="tr"></param>
        private void EditFormula(Element tr)
        {
            // Rebuilds the field palette, turns the row's stored formula into tokens in the
            // container, and writes the readable text into the row's display cell.
            Element plainTextDiv = tr.Field("score_formula_display");
            List<FormulaField> customFields = RedrawCustomFields();

            string formulaString = tr.GetData("score_formula", string.Empty);
            // ParseFormula throws on a malformed or unknown token; this method runs inside the
            // MouseDown handler without its own catch.
            ParseFormula(formulaString);
            tr.SetData("score_formula", formulaString);

            string readable = ToReadableFormula(formulaString, customFields);
            plainTextDiv.SetText(readable);
            AddMenuItem(formulaString, readable);
        }

        /// <summary>
        /// 根据模式重绘自定义字段列表
        /// </summary>
        private List<FormulaField> RedrawCustomFields()
        {
            //先移除掉列表
            Q("#custom_fields").A("div[v]").ForEach(delegate (Element e)
            {
                e.Destroy();
            });

            // The palette is rebuilt from GetCustomFields, so it follows the current employee and
            // score type, and the same list is returned for readable names.
            Element customFields = Q("#custom_fields");
            List<FormulaField> fs = GetCustomFields();
            foreach (FormulaField element in fs)
            {
                Element div = new Element("div", element.Name);
                div.SetAttr("v", element.Field);
                div.SetAttr("title", element.Title);
                customFields.Append(div);
            }
            return fs;
        }

        /// <summary>
        /// Pickers use stockout fields only when lastScoreType is 1, any other score type gives the
        /// picklist fields; an unknown employee type falls back to the picker stockout fields.
        /// </summary>
        private List<FormulaField> GetCustomFields()
        {
            //根据员工类型和计分方式来确定	
            switch (currentEmployeeType)
            {
                case EMPLOYEE_TYPE_PICKER:
                    if (lastScoreType == 1)
                    {
                        return GetPickerStockoutCustomFields();
                    }
                    else
                    {
                        return GetPickerPicklistCustomFields();
                    }
                case EMPLOYEE_TYPE_EXAMINER:
                    return GetExaminerCustomFields();
                case EMPLOYEE_TYPE_PACKER:
                    return GetPackagerCustomFields();
                case EMPLOYEE_TYPE_SUPPLYER:
                    return GetSupplyerCustomFields();
            }
            return GetPickerStockoutCustomFields();
        }

        /// <summary>
        /// Field holds the identifier written into formulas and used as the token's v, Name is the
        /// label shown in the palette and readable text, and Title is the tooltip; the other
        /// Get*CustomFields methods follow the same pattern.
        /// </summary>
        private List<FormulaField> GetPickerStockoutCustomFields()
        {
            return new List<FormulaField>
            {
                new FormulaField
                {
                    Field = "goods_type_count",
                    Name = "SKU种类数",
                },
                new FormulaField
                {
                    Field = "goods_count",
                    Name = "SKU数量",
                },
                new FormulaField
                {
                    Field = "receivable",
                    Name = "应收金额",
                },
                new FormulaField
                {
                    Field = "pick_date",
                    Name = "拣货日期",
                },
                new FormulaField
                {
                    Field = "pick_time",
                    Name = "拣货时间",
                },
                new FormulaField
                {
                    Field = "weight",
                    Name = "预估重量",
                },
                new FormulaField
                {
                    Field = "gift_count",
                    Name = "赠品数",
                },
                new FormulaField
                {
                    Field = "not_picked_goods_count",
                    Name = "未拣货品数",
                    Title = "包括虚拟货品、无需拣货货品",
                },
                new FormulaField
                {
                    Field = "gift_or_not_picked_goods_count",
                    Name = "赠品和未拣货品数",
                    Title = "既是赠品又是未拣货品的，只会计算一次",
                },
                new FormulaField
                {
                    Field = "goods_cost",
                    Name = "预估货品成本",
                    Title = "取值为订单的预估货品成本"
                }
            };
        }

        /// <summary>
        /// Picklist scoring adds order count and pick score and drops weight compared with the
        /// stockout list.
        /// </summary>
        private List<FormulaField> GetPickerPicklistCustomFields()
        {
            return new List<FormulaField>
            {
                new FormulaField
                {
                    Field = "goods_type_count",
                    Name = "SKU种类数",
                },
                new FormulaField
                {
                    Field = "goods_count",
                    Name = "SKU数量",
                },
                new FormulaField
                {
                    Field = "order_count",
                    Name = "单数",
                },
                new FormulaField
                {
                    Field = "pick_date",
                    Name = "拣货日期",
                },
                new FormulaField
                {
                    Field = "pick_time",
                    Name = "拣货时间",
                },
                new FormulaField
                {
                    Field = "receivable",
                    Name = "应收金额",
                },
                new FormulaField
                {
                    Field = "gift_count",
                    Name = "赠品数",
                },
                new FormulaField
                {
                    Field = "pick_score",
                    Name = "拣货积分",
                },
                new FormulaField
                {
                    Field = "not_picked_goods_count",
                    Name = "未拣货品数",
                    Title = "包括虚拟货品、无需拣货货品",
                },
                new FormulaField
                {
                    Field = "gift_or_not_picked_goods_count",
                    Name = "赠品和未拣货品数",
                    Title = "既是赠品又是未拣货品的，只会计算一次",
                },
                new FormulaField
                {
                    Field = "goods_cost",
                    Name = "预估货品成本",
                    Title = "取值为订单的预估货品成本"
                }
            };
        }

        /// <summary>
        /// Packer fields include volume, postage and the pack score fields.
        /// </summary>
        private List<FormulaField> GetPackagerCustomFields()
        {
            return new List<FormulaField>
            {
                new FormulaField
                {
                    Field = "goods_type_count",
                    Name = "SKU种类数",
                },
                new FormulaField
                {
                    Field = "goods_count",
                    Name = "SKU数量",
                },
                new FormulaField
                {
                    Field = "volume",
                    Name = "体积"
                },
                new FormulaField
                {
                    Field = "weight",
                    Name = "预估重量"
                },
                new FormulaField
                {
                    Field = "receivable",
                    Name = "应收金额",
                },
                new FormulaField
                {
                    Field = "total_pack_score",
                    Name = "总积分",
                    Title = "箱装积分+散货积分",
                },
                new FormulaField
                {
                    Field = "box_pack_score",
                    Name = "箱装积分",
                    Title = "总数量/辅助箱体积，取整*货品积分",
                },
                new FormulaField
                {
                    Field = "bulk_pack_score",
                    Name = "散货积分",
                    Title = "总数量/辅助箱体积，取余*货品积分",
                },
                new FormulaField
                {
                    Field = "goods_spec_pack_score",
                    Name = "货品积分",
                },
                new FormulaField
                {
                    Field = "post_cost",
                    Name = "预估邮资",
                },
                new FormulaField
                {
                    Field = "package_score",
                    Name = "包装积分",
                    Title = "货品类别为“包装物”的货品积分",
                },
                new FormulaField
                {
                    Field = "gift_count",
                    Name = "赠品数",
                },
                new FormulaField
                {
                    Field = "not_picked_goods_count",
                    Name = "未拣货品数",
                    Title = "包括虚拟货品、无需拣货货品",
                },
                new FormulaField
                {
                    Field = "gift_or_not_picked_goods_count",
                    Name = "赠品和未拣货品数",
                    Title = "既是赠品又是未拣货品的，只会计算一次",
                },
                new FormulaField
                {
                    Field = "goods_cost",
                    Name = "预估货品成本",
                    Title = "取值为订单的预估货品成本"
                }
            };
        }

        /// <summary>
        /// Supply employees get only count, volume and weight fields.
        /// </summary>
        private List<FormulaField> GetSupplyerCustomFields()
        {
            return new List<FormulaField>
            {
                new FormulaField
                {
                    Field = "goods_type_count",
                    Name = "SKU种类数",
                },
                new FormulaField
                {
                    Field = "goods_count",
                    Name = "SKU数量",
                },
                new FormulaField
                {
                    Field = "volume",
                    Name = "体积"
                },
                new FormulaField
                {
                    Field = "weight",
                    Name = "预估重量"
                }
            };
        }

        /// <summary>
        /// Examiner fields resemble the packer list without volume, goods score and package score.
        /// </summary>
        private List<FormulaField> GetExaminerCustomFields()
        {
            return new List<FormulaField>
            {
                new FormulaField
                {
                    Field = "goods_type_count",
                    Name = "SKU种类数",
                },
                new FormulaField
                {
                    Field = "goods_count",
                    Name = "SKU数量",
                },
                new FormulaField
                {
                    Field = "weight",
                    Name = "预估重量"
                },
                new FormulaField
                {
                    Field = "receivable",
                    Name = "应收金额",
                },
                new FormulaField
                {
                    Field = "total_pack_score",
                    Name = "总积分",
                    Title = "箱装积分+散货积分",
                },
                new FormulaField
                {
                    Field = "box_pack_score",
                    Name = "箱装积分",
                    Title = "总数量/辅助箱体积，取整*货品积分",
                },
                new FormulaField
                {
                    Field = "bulk_pack_score",
                    Name = "散货积分",
                    Title = "总数量/辅助箱体积，取余*货品积分",
                },
                new FormulaField
                {
                    Field = "post_cost",
                    Name = "预估邮资",
                },
                new FormulaField
                {
                    Field = "gift_count",
                    Name = "赠品数",
                },
                new FormulaField
                {
                    Field = "not_picked_goods_count",
                    Name = "未拣货品数",
                    Title = "包括虚拟货品、无需拣货货品",
                },
                new FormulaField
                {
                    Field = "gift_or_not_picked_goods_count",
                    Name = "赠品和未拣货品数",
                    Title = "既是赠品又是未拣货品的，只会计算一次",
                },
                new FormulaField
                {
                    Field = "goods_cost",
                    Name = "预估货品成本",
                    Title = "取值为订单的预估货品成本"
                }
            };
        }

        //拣货
        private List<FormulaField> GetPickerStockoutSimpleModeFields()
        {
            // Simple-mode shortcuts; their Field values match the v attributes the Click handlers
            // for div[v='simple_*'] react to, and the next four methods build the lists for other
            // roles.
            return new List<FormulaField>
            {
                new FormulaField
                {
                    Field="simple_sku_type_num",
                    Name="sku种类数（元/个）",
                },
                new FormulaField
                {
                    Field="simple_sku_total_num",
                    Name="sku数量（元/个）",
                },
                new FormulaField
                {
                    Field="simple_receivable",
                    Name="应收金额（元/元）",
                },
                new FormulaField
                {
                    Field="simple_weight",
                    Name="预估重量（元/kg）",
                },
                new FormulaField
                {
                    Field="simple_order_num",
                    Name="单数（元/单）",
                },
            };
        }

        //波次
        private List<FormulaField> GetPickerPicklistSimpleModeFields()
        {
            return new List<FormulaField>
            {
                new FormulaField
                {
                    Field="simple_sku_type_num",
                    Name="sku种类数（元/个）",
                },
                new FormulaField
                {
                    Field="simple_sku_total_num",
                    Name="sku数量（元/个）",
                },
                new FormulaField
                {
                    Field="simple_receivable",
                    Name="应收金额（元/元）",
                },
                new FormulaField
                {
                    Field="simple_weight",
                    Name="预估重量（元/kg）",
                },
                new FormulaField
                {
                    Field="simple_order_num",
                    Name="单数（元/单）",
                },
            };
        }

        /// <summary>
        /// Examiners also get the postage shortcut.
        /// </summary>
        private List<FormulaField> GetExaminerSimpleModeFields()
        {
            return new List<FormulaField>
            {
                new FormulaField
                {
                    Field="simple_sku_type_num",
                    Name="sku种类数（元/个）",
                },
                new FormulaField
                {
                    Field="simple_sku_total_num",
                    Name="sku数量（元/个）",
                },
                new FormulaField
                {
                    Field="simple_receivable",
                    Name="应收金额（元/元）",
                },
                new FormulaField
                {
                    Field="simple_weight",
                    Name="预估重量（元/kg）",
                },
                new FormulaField
                {
                    Field="simple_post_cost",
                    Name="预估邮资（元/元）",
                },
                new FormulaField
                {
                    Field="simple_order_num",
                    Name="单数（元/单）",
                },
            };
        }

        /// <summary>
        /// Packers get volume and postage shortcuts.
        /// </summary>
        private List<FormulaField> GetPackagerSimpleModeFields()
        {
            return new List<FormulaField>
            {
                new FormulaField
                {
                    Field="simple_sku_type_num",
                    Name="sku种类数（元/个）",
                },
                new FormulaField
                {
                    Field="simple_sku_total_num",
                    Name="sku数量（元/个）",
                },
                new FormulaField
                {
                    Field="simple_volume",
                    Name="体积（元/cm³）",
                },
                new FormulaField
                {
                    Field="simple_weight",
                    Name="预估重量（元/kg）",
                },
                new FormulaField
                {
                    Field="simple_receivable",
                    Name="应收金额（元/元）",
                },
                new FormulaField
                {
                    Field="simple_post_cost",
                    Name="预估邮资（元/元）",
                },
                new FormulaField
                {
                    Field="simple_order_num",
                    Name="单数（元/单）",
                },
            };
        }

        /// <summary>
        /// Supply employees get count, volume and weight shortcuts only.
        /// </summary>
        private List<FormulaField> GetSupplyerSimpleModeFields()
        {
            return new List<FormulaField>
            {
                new FormulaField
                {
                    Field="simple_sku_type_num",
                    Name="sku种类数（元/个）",
                },
                new FormulaField
                {
                    Field="simple_sku_total_num",
                    Name="sku数量（元/个）",
                },
                new FormulaField
                {
                    Field="simple_volume",
                    Name="体积（元/cm³）",
                },
                new FormulaField
                {
                    Field="simple_weight",
                    Name="预估重量（元/kg）",
                },
            };
        }

        /// <summary>
        /// 保存拣货分组公式
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="formula"></param>
        private void SaveFormula(int groupId, string formula)
        {
            // Passes the group id and formula to the pick-group formula save call.
            DB.Call("setting.CommonFlag.savePickGroupFormula", groupId, formula);
        }

        //绩效对比
        [Click("#btn_performance_contrast")]
        private void OnClickPerformanceContrast()
        {
            // Opens the comparison window with the current employee type as its argument.
            DoModal<PerformanceContrastWindow, int>(null, this.currentEmployeeType);
        }

        /// <summary>
        /// Maps each formula string to its readable form; a formula already present is ignored.
        /// </summary>
        private Dictionary<string, string> formulaMenu = new Dictionary<string, string>();

        private void AddMenuItem(string formula, string readableString)
        {
            // Duplicate formulas are skipped, so each formula has one entry in formulaMenu.
            if (formulaMenu.ContainsKey(formula))
            {
                return;
            }
            formulaMenu[formula] = readableString;
            Element ele = new Element("li", readableString);
            ele.SetAttr("value", formula);
        }
        public void ParseFormula(string formulaString)
        {
            // Tokenizer with four states: start, string, number and custom; each finished token is
            // turned into a cloned palette div appended to the container.
            int len = formulaString.Length;
            string state = "start";
            int startIndex = 0;
            for (int i = 0; i < len; i++)
            {
                char c = formulaString[i];
                if (state == "start")
                {
                    switch (c)
                    {
                        // Single-character operators become tokens at once; the 'continue' keeps
                        // the state at start.
                        case '(':
                        case ')':
                        case '+':
                        case '-':
                        case '*':
                        case '/':
                        case '%':
                        case ',':
                            {
                                AddElement(c.ToString());
                                continue;
                            }
                        // '<' and '>' take a following '=' as one token, e.g. ">=" becomes one
                        // token and i skips the '='.
                        case '>':
                        case '<':
                            {
                                if (i + 1 < len && formulaString[i + 1] == '=')
                                {
                                    string opStr = formulaString.Substring(i, 2);
                                    AddElement(opStr);
                                    i++;
                                }
                                else
                                {
                                    AddElement(c.ToString());
                                }
                                continue;
                            }
                        // '=', '|' and '&' only exist doubled; a single one throws, e.g. "a=1"
                        // fails while "a==1" gives the "==" token.
                        case '=':
                            {
                                if (i + 1 < len && formulaString[i + 1] == '=')
                                {
                                    AddElement("==");
                                    i++;
                                }
                                else
                                {
                                    throw new AlertException("公式格式不正确");
                                }
                                continue;
                            }
                        case '|':
                            {
                                if (i + 1 < len && formulaString[i + 1] == '|')
                                {
                                    AddElement("||");
                                    i++;
                                }
                                else
                                {
                                    throw new AlertException("公式格式不正确");
                                }
                                continue;
                            }
                        case '&':
                            {
                                if (i + 1 < len && formulaString[i + 1] == '&')
                                {
                                    AddElement("&&");
                                    i++;
                                }
                                else
                                {
                                    throw new AlertException("公式格式不正确");
                                }
                                continue;
                            }
                    }
                    // Whitespace between tokens is skipped.
                    if (string.IsNullOrWhiteSpace(c.ToString()))
                    {
                        continue;
                    }
                    // The first character picks the token kind: a quote opens a string, a digit or
                    // dot a number, anything else a field or function name.
                    startIndex = i;
                    if (c == '"')
                    {
                        state = "string";
                    }
                    else if (char.IsDigit(c) || c == '.')
                    {
                        //遇到数字或小数点判定为数字
                        state = "number";
                    }
                    else
                    {
                        state = "custom";
                    }
                }
                else if (state == "string")
                {
                    // The closing quote ends the string; the token text is the content without
                    // quotes, with escaped quotes turned back into plain quotes.
                    if (c == '"')
                    {
                        string str = formulaString.Substring(startIndex + 1, i - startIndex - 1);
                        AddElement("str", str.Replace("\\\"", "\""));
                        state = "start";
                    }
                    else if (c == '\\')
                    {
                        i++;
                    }
                }
                else if (state == "number")
                {
                    // The first character that is not a digit or dot ends the number, and i--
                    // makes the loop read that character again in the start state.
                    if (!char.IsDigit(c) && c != '.')
                    {
                        string num = formulaString.Substring(startIndex, i - startIndex);
                        AddElement("num", num);
                        state = "start";
                        i--;
                    }
                }
                else
                {
                    // Names may hold letters, digits, '_' and ':', e.g. "e:IF"; any other
                    // character ends the name and is read again by the start state.
                    if (!char.IsLetterOrDigit(c) && c != '_' && c != ':')
                    {
                        string custom = formulaString.Substring(startIndex, i - startIndex);
                        AddElement(custom);
                        state = "start";
                        i--;
                    }
                }
            }
            // After the loop, an unclosed string throws, while a trailing number or name is
            // flushed; for "goods_count*1.2" the final "1.2" is added here.
            if (state == "string")
            {
                throw new AlertException("公式格式不正确");
            }
            else if (state == "number")
            {
                string num = formulaString.Substring(startIndex, len - startIndex);
                AddElement("num", num);
            }
            else if (state == "custom")
            {
                string custom = formulaString.Substring(startIndex, len - startIndex);
                AddElement(custom);
            }
        }

        private void AddElement(string v, string t = null)
        {
            // The optional text sets the content of str and num tokens; other tokens keep their
            // palette text.
            Element se = GetElement(v);
            if (!string.IsNullOrEmpty(t))
            {
                se.SetText(t);
            }
            container.Append(se);
        }

        private Element GetElement(string v)
        {
            // The v value is placed into the selector in single quotes, and an unknown v throws
            // with that value in the message.
            Element e = elements.Q(string.Format("div[v='{0}']", v));
            if (e == null)
            {
                throw new AlertException("无效" + v);
            }
            return e.Clone();
        }

        /// <summary>
        /// Same tokenizer as ParseFormula, but appends text: field keys become their Name from
        /// customFields, strings keep their quotes and escapes, and no spaces are inserted; e.g.
        /// "goods_count*1.2" with picker fields gives the SKU count label followed by "*1.2".
        /// </summary>
        public static string ToReadableFormula(string formulaString, List<FormulaField> customFields)
        {
            StringBuilder sb = new StringBuilder();
            int len = formulaString.Length;
            string state = "start";
            int startIndex = 0;
            for (int i = 0; i < len; i++)
            {
                char c = formulaString[i];
                if (state == "start")
                {
                    switch (c)
                    {
                        case '(':
                        case ')':
                        case '+':
                        case '-':
                        case '*':
                        case '/':
                        case '%':
                        case ',':
                            {
                                AddElementToSB(customFields, sb, c.ToString());
                                continue;
                            }
                        case '>':
                        case '<':
                            {
                                if (i + 1 < len && formulaString[i + 1] == '=')
                                {
                                    string opStr = formulaString.Substring(i, 2);
                                    AddElementToSB(customFields, sb, opStr);
                                    i++;
                                }
                                else
                                {
                                    AddElementToSB(customFields, sb, c.ToString());
                                }
                                continue;
                            }
                        case '=':
                            {
                                if (i + 1 < len && formulaString[i + 1] == '=')
                                {
                                    string opStr = formulaString.Substring(i, 2);
                                    AddElementToSB(customFields, sb, opStr);
                                    i++;
                                }
                                else
                                {
                                    // A single '=', '|' or '&' throws just as in ParseFormula, so
                                    // a formula is rejected the same way in both passes.
                                    throw new AlertException("公式格式不正确");
                                }
                                continue;
                            }
                        case '|':
                            {
                                if (i + 1 < len && formulaString[i + 1] == '|')
                                {
                                    AddElementToSB(customFields, sb, "||");
                                    i++;
                                }
                                else
                                {
                                    throw new AlertException("公式格式不正确");
                                }
                                continue;
                            }
                        case '&':
                            {
                                if (i + 1 < len && formulaString[i + 1] == '&')
                                {
                                    AddElementToSB(customFields, sb, "&&");
                                    i++;
                                }
                                else
                                {
                                    throw new AlertException("公式格式不正确");
                                }
                                continue;
                            }
                    }
                    if (string.IsNullOrWhiteSpace(c.ToString()))
                    {
                        continue;
                    }
                    startIndex = i;
                    if (c == '"')
                    {
                        state = "string";
                    }
                    else if (char.IsDigit(c) || c == '.')
                    {
                        //遇到数字或小数点判定为数字
                        state = "number";
                    }
                    else
                    {
                        state = "custom";
                    }
                }
                else if (state == "string")
                {
                    if (c == '"')
                    {
                        // Unlike ParseFormula, the string token is copied with both quotes and any
                        // escape backslashes.
                        string str = formulaString.Substring(startIndex, i - startIndex + 1);
                        AddElementToSB(customFields, sb, str);
                        state = "start";
                    }
                    else if (c == '\\')
                    {
                        i++;
                    }
                }
                else if (state == "number")
                {
                    if (!char.IsDigit(c) && c != '.')
                    {
                        // Number and name tokens are ended and re-read the same way as in
                        // ParseFormula.
                        string num = formulaString.Substring(startIndex, i - startIndex);
                        AddElementToSB(customFields, sb, num);
                        state = "start";
                        i--;
                    }
                }
                else
                {
                    if (!char.IsLetterOrDigit(c) && c != '_' && c != ':')
                    {
                        string custom = formulaString.Substring(startIndex, i - startIndex);
                        AddElementToSB(customFields, sb, custom);
                        state = "start";
                        i--;
                    }
                }
            }
            // An unclosed string throws; a trailing number or name is flushed into the result.
            if (state == "string")
            {
                throw new AlertException("公式格式不正确");
            }
            else if (state == "number")
            {
                string num = formulaString.Substring(startIndex, len - startIndex);
                AddElementToSB(customFields, sb, num);
            }
            else if (state == "custom")
            {
                string custom = formulaString.Substring(startIndex, len - startIndex);
                AddElementToSB(customFields, sb, custom);
            }
            return sb.ToString();
        }



        private static void AddElementToSB(List<FormulaField> customFields, StringBuilder sb, string v)
        {
            // The IF function key is shown as "IF", a key matching a custom field's Field gives
            // its Name, and anything else, such as operators and numbers, is copied unchanged.
            if (v == "e:IF")
            {
                sb.Append("IF");
                return;
            }
            FormulaField ele = customFields.Where(f => f.Field == v).FirstOrDefault();
            if (ele == null)
            {
                sb.Append(v);
            }
            else
            {
                sb.Append(ele.Name);
            }
        }

        /// <summary>
        /// Inserts the field, a multiply token and a number token before the caret; since each
        /// insert pushes the caret right, with the caret at 0 they land at 0, 1 and 2 in that
        /// order. The following simple-mode handlers work the same way.
        /// </summary>
        [Click("div[v='simple_sku_type_num']")]
        private void OnClickSkuTypeNum(Element e)
        {
            //添加SKU种类数 × 1
            Element ele1 = new Element("div", "SKU种类数");
            // The v values must match palette keys, since ParseFormula later rebuilds these tokens
            // through GetElement.
            ele1.SetAttr("v", "goods_type_count");

            Element ele2 = new Element("div", "×");
            ele2.SetAttr("v", "*");

            Element ele3 = new Element("div", "1.2");
            ele3.SetAttr("v", "num");
            ele3.SetAttr("title", "快捷输入:1");

            container.Insert(ele1.Clone(), caret.Index);
            container.Insert(ele2.Clone(), caret.Index);
            container.Insert(ele3.Clone(), caret.Index);

            // Focus goes back to the container so its key handlers apply to the next keystroke.
            container.SetState(ElementState.STATE_FOCUS);
        }

        [Click("div[v='simple_sku_total_num']")]
        private void OnClickSkuTotalNum(Element e)
        {
            //添加SKU数量 × 1
            Element ele1 = new Element("div", "SKU数量");
            ele1.SetAttr("v", "goods_count");

            Element ele2 = new Element("div", "×");
            ele2.SetAttr("v", "*");

            Element ele3 = new Element("div", "1.2");
            ele3.SetAttr("v", "num");
            ele3.SetAttr("title", "快捷输入:1");

            container.Insert(ele1.Clone(), caret.Index);
            container.Insert(ele2.Clone(), caret.Index);
            container.Insert(ele3.Clone(), caret.Index);

            container.SetState(ElementState.STATE_FOCUS);
        }

        [Click("div[v='simple_receivable']")]
        private void OnClickReceivable(Element e)
        {
            //添加应收金额 × 1
            Element ele1 = new Element("div", "应收金额");
            ele1.SetAttr("v", "receivable");

            Element ele2 = new Element("div", "×");
            ele2.SetAttr("v", "*");

            Element ele3 = new Element("div", "1.2");
            ele3.SetAttr("v", "num");
            ele3.SetAttr("title", "快捷输入:1");

            container.Insert(ele1.Clone(), caret.Index);
            container.Insert(ele2.Clone(), caret.Index);
            container.Insert(ele3.Clone(), caret.Index);

            container.SetState(ElementState.STATE_FOCUS);
        }

        [Click("div[v='simple_weight']")]
        private void OnClickWeight(Element e)
        {
            //添加订单重量 × 1
            if (Q("#score_type").IntegerValue == 2)
            {
                Alert("波次积分暂不支持重量");
                return;
            }
            Element ele1 = new Element("div", "重量");
            ele1.SetAttr("v", "weight");

            Element ele2 = new Element("div", "×");
            ele2.SetAttr("v", "*");

            Element ele3 = new Element("div", "1.2");
            ele3.SetAttr("v", "num");
            ele3.SetAttr("title", "快捷输入:1");

            container.Insert(ele1.Clone(), caret.Index);
            container.Insert(ele2.Clone(), caret.Index);
            container.Insert(ele3.Clone(), caret.Index);

            container.SetState(ElementState.STATE_FOCUS);
        }

        [Click("div[v='simple_order_num']")]
        private void OnClickOrderNum(Element e)
        {
            //添加单数 × 1
            if (Q("#score_type").IntegerValue == 2)
            {
                //波次才加单数乘系数
                Element ele1 = new Element("div", "单数");
                ele1.SetAttr("v", "order_count");

                Element ele2 = new Element("div", "×");
                ele2.SetAttr("v", "*");

                container.Insert(ele1.Clone(), caret.Index);
                container.Insert(ele2.Clone(), caret.Index);
            }

            Element ele3 = new Element("div", "1.2");
            ele3.SetAttr("v", "num");
            ele3.SetAttr("title", "快捷输入:1");

            container.Insert(ele3.Clone(), caret.Index);

            container.SetState(ElementState.STATE_FOCUS);
        }

        [Click("div[v='simple_post_cost']")]
        private void OnClickPostCost(Element e)
        {
            //添加预估邮费 × 1
            Element ele1 = new Element("div", "预估邮费");
            ele1.SetAttr("v", "post_cost");

            Element ele2 = new Element("div", "×");
            ele2.SetAttr("v", "*");

            Element ele3 = new Element("div", "1.2");
            ele3.SetAttr("v", "num");
            ele3.SetAttr("title", "快捷输入:1");

            container.Insert(ele1.Clone(), caret.Index);
            container.Insert(ele2.Clone(), caret.Index);
            container.Insert(ele3.Clone(), caret.Index);

            container.SetState(ElementState.STATE_FOCUS);
        }

        [Click("div[v='simple_volume']")]
        private void OnClickVolume(Element e)
        {
            //添加体积 × 1
            Element ele1 = new Element("div", "体积");
            ele1.SetAttr("v", "volume");

            Element ele2 = new Element("div", "×");
            ele2.SetAttr("v", "*");

            Element ele3 = new Element("div", "1.2");
            ele3.SetAttr("v", "num");
            ele3.SetAttr("title", "快捷输入:1");

            container.Insert(ele1.Clone(), caret.Index);
            container.Insert(ele2.Clone(), caret.Index);
            container.Insert(ele3.Clone(), caret.Index);

            container.SetState(ElementState.STATE_FOCUS);
        }

        [MouseClick("#mode_setting")]
        private void OnClickModeSetting()
        {
            Element mode = Q("#mode_setting");
            // Mode 1 is simple mode; a click switches to advanced mode (2), showing the operator
            // and field palettes, and a second click switches back.
            int current = mode.Attr("mode").ToInteger();
            if (current == 1)
            {
                //切换到高级模式
                Q("#simple_common").SetStyleAttr("display", "none");
                Q("#common").SetStyleAttr("display", "block");
                Q("#custom_fields").SetStyleAttr("display", "block");
                mode.SetAttr("mode", 2);
                mode.SetText("返  回 <<");
            }
            else
            {
                //切换到常规模式
                Q("#common").SetStyleAttr("display", "none");
                Q("#custom_fields").SetStyleAttr("display", "none");
                Q("#simple_common").SetStyleAttr("display", "block");
                mode.SetAttr("mode", 1);
                mode.SetText("高级设置 >>");
            }
        }


        /// <summary>
        /// 当从元素库点击的时候，增加一个新的列表项
        /// </summary>
        /// <param name="e"></param>
        [Click("#elements div[v]")]
        private void OnAddElement(Element e)
        {
            // Clones the clicked palette item before the caret and focuses the container.
            container.Insert(e.Clone(), caret.Index);
            container.SetState(ElementState.STATE_FOCUS);

            // IF gets its brackets and argument commas: with the caret at k after IF, "(" goes to
            // k, moving the caret to k+1, then the commas and ")" go after it, giving IF ( caret ,
            // , ).
            if (e.Attr("v") == "e:IF")
            {
                //增加(,,)
                int carIndex = caret.Index;
                container.Insert(GetElement("("), carIndex);
                container.Insert(GetElement(","), carIndex + 2);
                container.Insert(GetElement(","), carIndex + 3);
                container.Insert(GetElement(")"), carIndex + 4);
            }
        }

        /// <summary>
        /// 鼠标按下时，根据鼠标是在某个项目的左边还是右边，把caret切换到相应的位置
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        [Event("#container > div", 1u, 65540u)]
        private void OnMouseDown(Element e, MouseArguments evt)
        {
            // The caret is placed after the clicked token when the pointer is in its right half,
            // otherwise before it; e.g. for left 100 and right 140 the midpoint is 120, so X 125
            // puts the caret after it.
            if (e.AttrExists("v"))
            {
                RECT loc = e.GetLocation(ElementAreas.ROOT_RELATIVE);
                int index = e.Index;
                if (evt.X >= ((loc.Left + loc.Right) / 2))
                {
                    container.Insert(caret, index + 1);//放到右边
                }
                else
                {
                    container.Insert(caret, index);//放到左边
                }
            }
        }


        [Click("#btn_clear")]
        private void OnClear()
        {
            // Removes every container child with a v attribute; children without one stay.
            container.A("div[v]").ForEach(delegate (Element e)
            {
                e.Destroy();
            });
            container.SetState(ElementState.STATE_FOCUS);
        }


        /// <summary>
        /// delete删除项目
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        /// <returns></returns>
        [KeyDown("#container > div[v]")]
        private bool OnElementKeyDown(Element e, KeyArguments evt)
        {
            // Del on a focused token deletes it and moves focus to the next token; str and num
            // tokens are left to handle Del inside their own text.
            uint code = evt.KeyCode;
            if (code == Keys.DEL)
            {
                if (e.AttrExists("v"))
                {
                    string v = e.Attr("v");
                    //这两种不能删除，否则就无法编辑啦
                    if (v == "str" || v == "num")
                    {
                        return false;
                    }
                    Element next = e.Next();
                    e.Destroy();
                    if (next != null)
                    {
                        next.SetState(ElementState.STATE_FOCUS);
                    }
                    // Returning true marks the key as handled.
                    return true;
                }
            }
            else if (code == 27)//Esc
            {
                container.SetState(ElementState.STATE_FOCUS);
            }
            return false;
        }

        /// <summary>
        /// 根据键盘，调整caret的位置
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        /// <returns></returns>
        [KeyDown("#container")]
        private bool OnContainerKeyDown(Element e, KeyArguments evt)
        {
            // Arrow, Backspace and Del move or delete around the caret, except when the key comes
            // from inside a str or num token, which keeps normal text editing.
            uint code = evt.KeyCode;
            if (code == Keys.LEFT || code == Keys.RIGHT || code == Keys.BACKSPACE || code == Keys.DEL)
            {
                string target = evt.Target.Attr("v");
                if (target == "str" || target == "num")
                {
                    return false;
                }
                switch (code)
                {
                    case Keys.LEFT:
                        {
                            // Left reinserts the caret one slot to the left unless it is already
                            // first.
                            int index = caret.Index;
                            if (index > 0)
                            {
                                container.Insert(caret, index - 1);//放到左边
                                return true;
                            }
                            break;
                        }
                    case Keys.RIGHT:
                        {
                            // Right detaches the caret and reinserts it at index + 1, which puts
                            // it after the next token; e.g. a b caret c d becomes a b c caret d.
                            // Nothing happens when the caret is last.
                            int index = caret.Index;
                            if (index < container.ChildrenCount - 1)
                            {
                                caret.Detach();
                                container.Insert(caret, index + 1);//放到右边
                                return true;
                            }
                            break;
                        }
                    case Keys.BACKSPACE:
                        {
                            // Backspace destroys the token just before the caret.
                            Element prev = caret.Prev();
                            if (prev != null)
                            {
                                prev.Destroy();
                                return true;
                            }
                            break;
                        }
                    case Keys.DEL:
                        {
                            // Del detaches the token just after the caret.
                            Element next = caret.Next();
                            if (next != null)
                            {
                                next.Detach();
                                return true;
                            }
                            break;
                        }
                }
            }
            return false;
        }

        /// <summary>
        /// 按下键盘，进行增加项目
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        /// <returns></returns>
        [Event("#container", 2u, 32770u)]
        private bool OnContainerChar(Element e, KeyArguments evt)
        {
            // Typed characters become tokens before the caret: '=' gives "==", 'i' gives IF, 'a' a
            // new str token, '1' a new num token, the OR and AND keys give "||" and "&&", and
            // other operators use the character itself.
            uint code = evt.KeyCode;
            if (code == Keys.PLUS || code == Keys.MINUS || code == Keys.MUL || code == Keys.DIV
                || code == Keys.LPAREN || code == Keys.RPAREN || code == Keys.GT || code == Keys.LT || code == Keys.EQ
                || code == Keys.COMMA || code == Keys.i || code == Keys.a || code == '1' || code == Keys.OR
                || code == Keys.AND || code == Keys.MOD)
            {
                string target = evt.Target.Attr("v");
                // Typing inside a str or num token is left as plain text editing.
                if (target == "str" || target == "num")
                {
                    //特殊类型中，不对其做运算符解析
                    return false;
                }

                string myV;
                if (code == Keys.EQ)
                {
                    myV = "==";
                }
                else if (code == Keys.i)
                {
                    myV = "e:IF";
                }
                else if (code == Keys.a)
                {
                    myV = "str";
                }
                else if (code == '1')
                {
                    myV = "num";
                }
                else if (code == Keys.OR)
                {
                    myV = "||";
                }
                else if (code == Keys.AND)
                {
                    myV = "&&";
                }
                else
                {
                    myV = ((char)code).ToString();
                }
                // GetElement throws when no palette div has that v, so only characters with a
                // palette entry can be inserted.
                Element ele = GetElement(myV);
                container.Insert(ele, caret.Index);

                //新插入的是字符串或数字，全选以便编辑
                if (code == Keys.a || code == '1')
                {
                    ele.SetState(ElementState.STATE_FOCUS);
                    SELECTION_PARAMS par = default(SELECTION_PARAMS);
                    par.MethodID.MethodID = TEXT_EDIT_SET_SELECTION;
                    par.SelectionStart = 0;
                    par.SelectionEnd = uint.MaxValue;
                    ele.Call(ref par.MethodID);
                }
                //增加if(,,)
                else if (code == Keys.i)
                {
                    int carIndex = caret.Index;
                    container.Insert(GetElement("("), carIndex);
                    container.Insert(GetElement(","), carIndex + 2);
                    container.Insert(GetElement(","), carIndex + 3);
                    container.Insert(GetElement(")"), carIndex + 4);
                }
                // Returns true when a token was inserted, so the key is not handled any further.
                return true;
            }
            return false;
        }


    }
}
