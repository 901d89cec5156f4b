/*
 * Two popup windows manage remark extraction rules and the batch exchange sign settings. The main
 * window binds the customer-service and customer rule lists, then loads the salesman prefix and
 * suffix and three groups of exchange sign settings from DB.Cfg. It reads an optional class_id
 * from 1 to 4 and hides every panel except the one for that class. Adding or modifying a rule
 * opens the edit window modally with a class_id and a rec_id. The edit window loads the record
 * when rec_id is non-zero, validates the form, writes it through the insertOrUpdate call and ends
 * with result 1, and the main window then refreshes the matching list. The select handlers turn
 * stored option indexes into the marker characters shown beside each select, and each Load method
 * calls them so the display matches the saved configuration.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;


namespace LorreZo.Control
{
    /// <summary>
    /// 备注提取编辑窗口
    /// </summary>
    [Htmlayout.Window(View = "setting/strategy/remark_rule_detail.html",
                      Title = "备注提取设置",
                      Style = Htmlayout.Style.WS_POPUP | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU,
                      Width = 600, Height = 400)]
    class RemarkExtractEditWindow : BaseWindow<IDictionary<string, object>>
    {
        /// <summary>
        /// args is the dictionary built by RemarkExtractWindow.OnAddRule or OnModifyRule. A
        /// non-zero rec_id fills the form from the stored record, while 0 leaves the defaults for a
        /// new rule. class_id then sets the title, and for class 2 it also sets the body's show
        /// mode.
        /// </summary>
        protected override void OnLoad()
        {
            // rec_id 0 means a new rule, so no record is fetched.
            int recId = (int)this.args.GetValue("rec_id", 0);
            if (recId != 0)
            {
                IDictionary<string, object> record = (IDictionary<string, object>)DB.Call("setting.strategy.RemarkExtract.get", recId);
                this.Q("#keyword").SetValue(record["keyword"], true);

                // The stored type is matched against each radio's value attribute, so type 3
                // selects widget[type=radio][value=3].
                int type = record["type"].ToInteger();
                var radio = this.Q(string.Format("widget[type=radio][value={0}]", type));
                radio.SetValue(true, true);
                // The target field is found next to the matched radio through its parent, and it
                // is only filled when the stored target converts to true.
                if (record["target"].ToBool()) radio.Parent.Field("target").SetValue(record["target"], true);

                this.Q("[field='is_disabled']").SetValue(record["is_disabled"].ToInteger(), true);
            }

            // class_id 2 marks the page with show_mode customer_remark. The attribute change is
            // queued through Queue rather than applied inline. class_id 1 only changes the title.
            int classId = (int)this.args.GetValue("class_id", 0);
            if (classId == 2)
            {
                // 对客户客户备注提取
                this.Queue(new Action(() =>
                {
                    this.Q("body").SetAttr("show_mode", "customer_remark", true);
                }));

                this.SetTitle("客户备注提取");
            }
            else if (classId == 1)
            {
                // 客服备注提取
                this.SetTitle("客服备注提取");
            }
        }

        /// <summary>
        /// Checks the keyword and the processing type first, then builds a record keyed by column
        /// name. It passes rec_id with the record to the insertOrUpdate call, so the same path
        /// serves new rules (rec_id 0) and existing ones.
        /// </summary>
        [Htmlayout.Click("#btn_save")]
        void OnSave()
        {
            // The keyword is trimmed, so a keyword of only spaces counts as empty and is rejected.
            string keyword = this.Q("#keyword").StringValue.Trim();
            if (keyword == string.Empty)
            {
                this.Alert("请输入关键词", false, Global.Title);
                return;
            }

            // :checked returns the chosen radio; null means no processing type was picked.
            Element selectedRadio = this.Q("widget[type=radio]:checked");
            if (selectedRadio == null)
            {
                this.Alert("请选择处理方式", false, Global.Title);
                return;
            }

            int type = selectedRadio.AttrInt("value");
            // Only some radios have a target field beside them. When there is none, target is
            // saved as 0.
            Element targetField = selectedRadio.Parent.Field("target");
            int target = 0;
            if (targetField != null) target = targetField.IntegerValue;
            int recId = (int)this.args.GetValue("rec_id", 0);
            // class_id is stored as remark_class. The main window binds its two lists with the
            // values 1 and 2.
            int classId = (int)this.args["class_id"];
            bool is_disabled = this.Q("[field='is_disabled']").BoolValue;
            var record = new Dictionary<string, object>();
            record.Add("remark_class", classId);
            record.Add("keyword", keyword);
            record.Add("type", type);
            record.Add("target", target);
            record.Add("is_disabled", is_disabled);

            DB.Call("setting.strategy.RemarkExtract.insertOrUpdate", recId, record);

            this.Alert("保存成功！", false, Global.Title);
            // Result 1 is what the main window's add and modify handlers check before they refresh
            // a list.
            this.EndDialog(1);
        }

        [Htmlayout.Click("#btn_add_flag")]
        void OnAddFlag()
        {
            // Opens the flag window for sales-trade flags, then reloads #flag_list from the
            // database so newly added flags can be picked.
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.SALES_TRADE);
            this.Q("#flag_list").DbRefresh();
        }
    }

    /// <summary>
    /// 备注提取主窗口
    /// </summary>
    [Htmlayout.Window(View = "setting/strategy/remark_rule.html",
                      Title = "备注提取",
                      Style = Htmlayout.Style.WS_POPUP | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU,
                      Width = 900, Height = 650)]
    class RemarkExtractWindow : BaseWindow<object>
    {
        /// <summary>
        /// LoadConf runs first, so both rule lists and the shared fields are filled before class_id
        /// decides which panels stay visible. With no dictionary argument every panel stays and all
        /// three exchange sign groups load. With a dictionary, only the group for the chosen class
        /// loads, plus the customized group when ext_remark_exchange_goods is on.
        /// </summary>
        protected override void OnLoad()
        {
            LoadConf();
            // The customized exchange panel is only shown when the ext_remark_exchange_goods
            // setting is true; it defaults to false.
            bool extRemarkExchange = DB.Cfg.Get("ext_remark_exchange_goods", false);
            if (extRemarkExchange)
            {
                this.Q("[panel=customized_cs_remark_exchange]").SetStyleAttr("display", "block", true);
            }
            // args is typed object, so a null or non-dictionary argument goes to the else branch.
            var dict = this.args as IDictionary<string, object>;
            if (dict != null)
            {
                int classId = (int)dict.GetValue("class_id", 0);
                // Class 1 hides the customer, exchange and simple exchange panels, which leaves
                // only the customer-service rule panel.
                if (classId == 1)
                {//仅客服备注提取
                    this.Q("[panel=customer_remark_rule]").SetStyleAttr("display", "none", true);
                    this.Q("[panel=cs_remark_exchange]").SetStyleAttr("display", "none", true);
                    this.Q("[panel=simple_cs_remark_exchange]").SetStyleAttr("display", "none", true);
                }

                // For classes 2, 3 and 4, the remaining panel is made current and the
                // cs_remark_rule tab is collapsed. The kept tab is given full height, padding and
                // the tab-panel background so it fills the window alone.
                if (classId == 2)
                {//仅对客备注提取
                    this.Q("[panel=cs_remark_rule]").SetStyleAttr("display", "none", true);
                    this.Q("[panel=cs_remark_exchange]").SetStyleAttr("display", "none", true);
                    this.Q("[panel=simple_cs_remark_exchange]").SetStyleAttr("display", "none", true);
                    this.Q("[panel=customer_remark_rule]").SetState(ElementState.STATE_CURRENT);
                    this.Q("[name=cs_remark_rule]").SetStyleAttr("visibility", "collapse", true);
                    this.Q("[name=customer_remark_rule]").SetStyleAttr("visibility", "visible", true)
                        .SetStyleAttr("height", "100%", true)
                        .SetStyleAttr("padding", "4px")
                        .SetStyleAttr("background-image", "url(theme:tab-panel)")
                        .SetStyleAttr("background-repeat", "stretch");
                }

                // This follows the same pattern for the batch exchange panel. Its sign settings
                // are only loaded in this branch.
                if (classId == 3)
                {//仅批量换货
                    this.Q("[panel=customer_remark_rule]").SetStyleAttr("display", "none", true);
                    this.Q("[panel=cs_remark_rule]").SetStyleAttr("display", "none", true);
                    this.Q("[panel=simple_cs_remark_exchange]").SetStyleAttr("display", "none", true);
                    this.Q("[panel=cs_remark_exchange]").SetState(ElementState.STATE_CURRENT);//换货标记界面显示
                    this.Q("[name=cs_remark_rule]").SetStyleAttr("visibility", "collapse", true);
                    this.Q("[name=cs_remark_exchange]").SetStyleAttr("visibility", "visible", true)
                        .SetStyleAttr("height", "100%", true)
                        .SetStyleAttr("padding", "4px")
                        .SetStyleAttr("background-image", "url(theme:tab-panel)")
                        .SetStyleAttr("background-repeat", "stretch");
                    LoadExchangeSign();
                }

                // This follows the same pattern for the simple exchange panel, which loads its own
                // settings.
                if (classId == 4)
                {//仅简易版
                    this.Q("[panel=customer_remark_rule]").SetStyleAttr("display", "none", true);
                    this.Q("[panel=cs_remark_rule]").SetStyleAttr("display", "none", true);
                    this.Q("[panel=cs_remark_exchange]").SetStyleAttr("display", "none", true);
                    this.Q("[panel=simple_cs_remark_exchange]").SetState(ElementState.STATE_CURRENT);
                    this.Q("[name=cs_remark_rule]").SetStyleAttr("visibility", "collapse", true);
                    this.Q("[name=simple_cs_remark_exchange]").SetStyleAttr("visibility", "visible", true)
                        .SetStyleAttr("height", "100%", true)
                        .SetStyleAttr("padding", "4px")
                        .SetStyleAttr("background-image", "url(theme:tab-panel)")
                        .SetStyleAttr("background-repeat", "stretch");
                    LoadSimpleExchangeSign();
                }

                // Classes 1 and 2 load no exchange sign group besides this one. A class_id outside
                // 1 to 4 hides nothing.
                if (extRemarkExchange) LoadExtExchangeSign();
            }
            else
            {
                LoadExchangeSign();
                LoadSimpleExchangeSign();
                LoadExtExchangeSign();
            }
        }

        /// <summary>
        /// 加载设置简易版批量换货标记
        /// </summary>
        private void LoadSimpleExchangeSign()
        {
            // Reads the saved affix index, substring count and extract scope, with defaults of 0,
            // 0 and empty.
            int value = DB.Cfg.Get("simple_remark_exchange_affix", 0);
            int subNumber = DB.Cfg.Get("simple_remark_exchange_sub_number", 0);
            string extractScope = DB.Cfg.Get("simple_remark_exchange_extract_scope", string.Empty);
            this.Q("#simple_affix").SetValue(value, true);
            this.Q("#sub_number").SetValue(subNumber, true);
            this.Q("#extract_scope").SetValue(extractScope, true);
            // old_value keeps the text of the scope control's first child as it is at load time.
            // OnSaveSimpleExchange adds it to the saved scope value.
            this.Q("#extract_scope").SetAttr("old_value", Q("#extract_scope").Child(0).GetText(), true);
            // Calling the change handler makes the sub-number row's visibility match the affix
            // just loaded.
            this.OnSimpleAffixChange();
        }

        /// <summary>
        /// 加载设置换货标记
        /// </summary>
        private void LoadExchangeSign()
        {
            // Reads the three saved indexes, each defaulting to 0. It then runs the three change
            // handlers, so visibility and the prefix, suffix and sign text match those indexes.
            int affix = DB.Cfg.Get("remark_exchange_affix", 0);
            int sign = DB.Cfg.Get("remark_exchange_sign", 0);
            int mode = DB.Cfg.Get("remark_exchange_mode", 0);
            this.Q("#remark_exchange_mode").SetValue(mode, true);
            this.Q("#affix").SetValue(affix, true);
            this.Q("#exchange_sign").SetValue(sign, true);
            this.OnSelectModeChanged();
            this.OnSelectAffixChanged();
            this.OnSelectSignChanged();
        }

        /// <summary>
        /// 加载自定义批量换货标记设置
        /// </summary>
        private void LoadExtExchangeSign()
        {
            // Loads the two saved indexes, then runs their handlers so the #interval, #interval1
            // and #repeat text matches them.
            int repeat = DB.Cfg.Get("customized_remark_exchange_repeat", 0);
            int interval = DB.Cfg.Get("customized_remark_exchange_interval", 0);
            this.Q("#customized_remark_exchange_repeat").SetValue(repeat, true);
            this.Q("#customized_remark_exchange_interval").SetValue(interval, true);
            this.OnSelectIntervalChanged();//间隔符转换
            this.OnSelectRepeatChanged();//重复提取符转换
        }

        /// <summary>
        /// 加载设置
        /// </summary>
        private void LoadConf()
        {
            // Both lists use the same query. Class 1 fills the customer-service list and class 2
            // fills the customer list, the same class_id values passed to the edit window.
            this.Q("#cs_remarkrule_list").DbBind("setting.strategy.RemarkExtract.all", 1);
            this.Q("#c_remarkrule_list").DbBind("setting.strategy.RemarkExtract.all", 2);

            this.Q("#salesman_begin").SetValue(DB.Cfg.Get("salesman_macro_begin", string.Empty), true);
            this.Q("#salesman_end").SetValue(DB.Cfg.Get("salesman_macro_end", string.Empty), true);
            this.Q("#swapout_quantity_limit").SetValue(DB.Cfg.Get("swapout_quantity_limit", 0), true);
            this.Q("#goods_extract_sign").SetValue(DB.Cfg.Get("goods_extract_sign", String.Empty), true);
            // The separator's caption at load time is saved as old_value, and OnSaveExchange adds
            // it to the stored separator setting.
            this.Q("#goods_extract_sign").SetAttr("old_value", Q("#goods_extract_sign").Child(0).GetText(), true);
        }
        #region 筛选值 && 业务员提取
        [Htmlayout.Click("#btn_save")]
        void OnSaveSalesmanRule()
        {
            string begin = this.Q("#salesman_begin").StringValue.Trim();
            string end = this.Q("#salesman_end").StringValue.Trim();
            // The prefix and suffix must be both filled or both empty. Both empty is accepted and
            // clears the pair.
            if ((begin != string.Empty && end == string.Empty) || (begin == string.Empty && end != string.Empty))
            {
                this.Alert("请输入完整前后缀", false, Global.Title);
                return;
            }

            DB.Cfg["salesman_macro_begin"] = begin;
            DB.Cfg["salesman_macro_end"] = end;

            this.Alert("保存成功！", false, Global.Title);
        }
        #endregion

        #region 备注提取策略
        [Htmlayout.Click("#btn_cs_new,#btn_c_new")]
        void OnAddRule(Element e, BehaviorArguments evt)
        {
            // The clicked button's id gives class 1 or 2. rec_id 0 makes the edit window open
            // blank. The list refreshes only when the edit window returns 1.
            string btnId = evt.Target.Attr("id");
            var args = new Dictionary<string, object>();
            switch (btnId)
            {
                case "btn_cs_new": args["class_id"] = 1; break;
                case "btn_c_new": args["class_id"] = 2; break;
            }
            args["rec_id"] = 0;

            var modelRes = this.DoModal<RemarkExtractEditWindow, IDictionary<string, object>>(null, args);

            if (modelRes == 1)
            {
                if ((int)args["class_id"] == 1)
                {
                    this.Q("#cs_remarkrule_list").DbRefresh();
                }
                else if ((int)args["class_id"] == 2)
                {
                    this.Q("#c_remarkrule_list").DbRefresh();
                }
            }
        }

        [Htmlayout.Click("#btn_cs_modify,#btn_c_modify")]
        [Htmlayout.DblClickTR("#cs_remarkrule_list,#c_remarkrule_list")]
        void OnModifyRule(Element e, BehaviorArguments evt)
        {
            // The id is read from Source, and the switch accepts both the button ids and the list
            // ids. A button click and a double-click on a list row therefore select from the same
            // list.
            string btnId = evt.Source.Attr("id");
            Element selectedTR = null;
            var args = new Dictionary<string, object>();
            switch (btnId)
            {
                case "btn_cs_modify":
                case "cs_remarkrule_list":
                    selectedTR = this.Q("#cs_remarkrule_list").SelectedRow();
                    args["class_id"] = 1;
                    break;

                case "btn_c_modify":
                case "c_remarkrule_list":
                    selectedTR = this.Q("#c_remarkrule_list").SelectedRow();
                    args["class_id"] = 2;
                    break;
            }

            // This is also reached when the source id matches none of the cases.
            if (selectedTR == null)
            {
                this.Alert("请选择备注策略", false, Global.Title);
                return;
            }

            // The selected row's record id makes the edit window load that rule.
            args["rec_id"] = selectedTR.RecId();


            var modelRes = this.DoModal<RemarkExtractEditWindow, IDictionary<string, object>>(null, args);

            if (modelRes == 1)
            {
                if ((int)args["class_id"] == 1)
                {
                    this.Q("#cs_remarkrule_list").DbRefresh();
                }
                else if ((int)args["class_id"] == 2)
                {
                    this.Q("#c_remarkrule_list").DbRefresh();
                }
            }
        }

        [Htmlayout.Click("#btn_cs_delete,#btn_c_delete")]
        void OnDeleteRule(Element e, BehaviorArguments evt)
        {
            string btnId = evt.Target.Attr("id");
            Element selectedTR = null;
            switch (btnId)
            {
                case "btn_cs_delete":
                    selectedTR = this.Q("#cs_remarkrule_list").SelectedRow();
                    break;

                case "btn_c_delete":
                    selectedTR = this.Q("#c_remarkrule_list").SelectedRow();
                    break;
            }

            if (selectedTR == null)
            {
                this.Alert("请选择备注策略", false, Global.Title);
                return;
            }

            if (!this.Confirm("确定删除该备注策略吗？", Global.Title))
            {
                return;
            }

            // The rule is deleted in the database first. Then only its row element is removed, so
            // the list is not queried again.
            DB.Call("setting.strategy.RemarkExtract.delete", selectedTR.RecId());

            selectedTR.Destroy();
        }
        #endregion

        #region 批量换货标记
        [Htmlayout.SelectChanged("#affix")]
        void OnSelectAffixChanged()
        {
            // Maps the affix index to the marker written into both #prefix and #suffix. For
            // example, index 2 puts ## on each side. Index 0 shows a text label instead of a
            // symbol, and an index above 7 clears both fields.
            int index = this.Q("#affix").IntegerValue;
            string affixWords = string.Empty;
            switch (index)
            {
                case 0: affixWords = "前后缀"; break;
                case 1: affixWords = "@@"; break;
                case 2: affixWords = "##"; break;
                case 3: affixWords = "$$"; break;
                case 4: affixWords = "%%"; break;
                case 5: affixWords = "^^"; break;
                case 6: affixWords = "@"; break;
                case 7: affixWords = "#"; break;
            }

            this.Q("#prefix").SetValue(affixWords, true);
            this.Q("#suffix").SetValue(affixWords, true);
        }

        [Htmlayout.SelectChanged("#exchange_sign")]
        void OnSelectSignChanged()
        {
            // Index 1 gives = and index 2 gives /. Index 0 shows a text label, and any other index
            // leaves #sign empty.
            int index = this.Q("#exchange_sign").IntegerValue;
            string exchangeSigns = string.Empty;
            switch (index)
            {
                case 0: exchangeSigns = "置换符"; break;
                case 1: exchangeSigns = "="; break;
                case 2: exchangeSigns = "/"; break;
            }

            this.Q("#sign").SetValue(exchangeSigns, true);
        }

        [Htmlayout.PopupDismissed("#remark_exchange_mode")]
        void OnSelectModeChanged()
        {
            // Mode 0 shows the quantity limit and hides #crossSpan. Any other mode does the
            // reverse.
            int index = this.Q("#remark_exchange_mode").IntegerValue;
            if (index == 0)
            {
                this.Q("#crossSpan").SetStyleAttr("display", "none");
                this.Q("#swapout_quantity_limit").SetStyleAttr("display", "block");
            }
            else
            {
                this.Q("#crossSpan").SetStyleAttr("display", "block");
                this.Q("#swapout_quantity_limit").SetStyleAttr("display", "none");
            }
        }

        [Htmlayout.Click("#btn_exchange_save")]
        void OnSaveExchange()
        {
            int affix = this.Q("#affix").IntegerValue;
            int sign = this.Q("#exchange_sign").IntegerValue;
            int goods_quantity_limit = this.Q("#swapout_quantity_limit").IntegerValue;//最多换出货品种类数

            // The goods separator is read through its key attribute, and an empty separator stops
            // the save before anything is written.
            string extract_sign = this.Q("[key=goods_extract_sign]").StringValue;

            if (extract_sign == string.Empty)
            {
                this.Alert("未设置货品分隔符", false, Global.Title);
                return;
            }

            string extract_sign_old = this.Q("[key=goods_extract_sign]").Attr("old_value");
            extract_sign_old = string.IsNullOrEmpty(extract_sign_old) ? string.Empty : extract_sign_old;

            string extract_sign_label = this.Q("[key=goods_extract_sign]").Child(0).GetText();
            extract_sign_label = string.IsNullOrEmpty(extract_sign_label) ? string.Empty : extract_sign_label;
            // The value is stored as value;old caption;current caption. For example, a value of 2
            // whose caption was X at load and is Y now is saved as 2;X;Y.
            string goods_extract_sign = extract_sign + ";" + extract_sign_old + ";" + extract_sign_label;

            int mode = this.Q("#remark_exchange_mode").IntegerValue;
            // A mode change must be confirmed. Declining cancels the whole save, so the affix,
            // sign and limit are not written either.
            var old_mode = DB.Cfg.Get("remark_exchange_mode").ToInteger();
            if(old_mode!=mode)
            {
                var confirmRes = this.Confirm("修改换货模式，换货符需要重新维护，请确定？", Global.Title);
                if (!confirmRes)
                {
                    return;
                }

                DB.Cfg.Set("remark_exchange_mode", mode);
            }

            DB.Cfg.Set("remark_exchange_affix", affix);
            DB.Cfg.Set("remark_exchange_sign", sign);
            DB.Cfg.Set("swapout_quantity_limit", goods_quantity_limit);
            // The separator goes through the SysSetting set call with the argument system, not
            // through DB.Cfg like the other values.
            DB.Call("setting.SysSetting.set", "goods_extract_sign", goods_extract_sign, "system");

            this.Alert("保存成功", false, Global.Title);

            // old_value moves to the current caption, so the next save records it as the previous
            // one.
            this.Q("#goods_extract_sign").SetAttr("old_value", extract_sign_label, true);
        }
        #endregion

        #region 简易版批量换货标记
        [Htmlayout.SelectChanged("#simple_affix")]
        void OnSimpleAffixChange()
        {
            // The sub-number row is only shown for index 0, which OnSaveSimpleExchange treats as
            // no start/end marker.
            int index = this.Q("#simple_affix").IntegerValue;
            if (index == 0)
            {
                this.Q("#sub_number_div").SetStyleAttr("display", "block", true);
            }
            else
            {
                this.Q("#sub_number_div").SetStyleAttr("display", "none", true);
            }
        }

        [Htmlayout.Click("#btn_simple_exchange_save")]
        void OnSaveSimpleExchange()
        {
            int affix = this.Q("#simple_affix").IntegerValue;
            int sub_number = this.Q("#sub_number").IntegerValue;//截取不为零
            string extract_scope = this.Q("#extract_scope").StringValue;//提取范围不为空

            // At least one of affix and sub_number must be non-zero. For example, affix 0 with
            // sub_number 3 passes, and both 0 is rejected. sub_number is saved even when an affix
            // is chosen.
            if (affix == 0 && sub_number == 0)
            {
                this.Alert("'开始/结束符'和'截取位数'需设置一个", false, Global.Title);
                return;
            }

            if (extract_scope == string.Empty)
            {
                this.Alert("请设置提取范围", false, Global.Title);
                return;
            }

            string extract_scope_old = this.Q("[key=simple_remark_exchange_extract_scope]").Attr("old_value");
            extract_scope_old = string.IsNullOrEmpty(extract_scope_old) ? string.Empty : extract_scope_old;
            string extract_scope_label = this.Q("[key=simple_remark_exchange_extract_scope]").Child(0).GetText();
            extract_scope_label = string.IsNullOrEmpty(extract_scope_label) ? string.Empty : extract_scope_label;
            // The scope is saved in the same value;old caption;current caption form as the goods
            // separator.
            string saved_extract_scope = extract_scope + ";" + extract_scope_old + ";" + extract_scope_label;
            DB.Cfg.Set("simple_remark_exchange_affix", affix);
            DB.Cfg.Set("simple_remark_exchange_sub_number", sub_number);
            DB.Call("setting.SysSetting.set", "simple_remark_exchange_extract_scope", saved_extract_scope, "system");
            this.Alert("保存成功", false, Global.Title);
            this.Q("#extract_scope").SetAttr("old_value", extract_scope_label, true);
        }
        #endregion
        #region 自定义批量换货标记
        /// <summary>
        /// 重复提取符
        /// </summary>
        [Htmlayout.SelectChanged("#customized_remark_exchange_repeat")]
        void OnSelectRepeatChanged()
        {
            // Index 1 gives /, 2 gives ; and 3 gives a newline. Index 0 shows a text label, and
            // any index above 3 clears #repeat.
            int index = this.Q("#customized_remark_exchange_repeat").IntegerValue;
            string exchangeSigns = string.Empty;
            switch (index)
            {
                case 0: exchangeSigns = "重复提取符"; break;
                case 1: exchangeSigns = "/"; break;
                case 2: exchangeSigns = ";"; break;
                case 3: exchangeSigns = "\n"; break;
            }

            this.Q("#repeat").SetValue(exchangeSigns, true);

        }

        /// <summary>
        /// 间隔符
        /// </summary>
        [Htmlayout.SelectChanged("#customized_remark_exchange_interval")]
        void OnSelectIntervalChanged()
        {
            // The same interval text goes into both #interval and #interval1. Index 1 is a comma
            // and index 2 is a single space.
            int index = this.Q("#customized_remark_exchange_interval").IntegerValue;
            string exchangeSigns = string.Empty;
            switch (index)
            {
                case 0: exchangeSigns = "间隔符"; break;
                case 1: exchangeSigns = ","; break;
                case 2: exchangeSigns = " "; break;
            }

            this.Q("#interval").SetValue(exchangeSigns, true);
            this.Q("#interval1").SetValue(exchangeSigns, true);
        }

        /// <summary>
        /// 保存设置
        /// </summary>
        [Htmlayout.Click("#btn_ext_exchange_save")]
        void OnSaveExtExchange()
        {
            // Only the two indexes are stored. The characters shown are derived again by the
            // handlers on the next load.
            int repeat = this.Q("#customized_remark_exchange_repeat").IntegerValue;
            int interval = this.Q("#customized_remark_exchange_interval").IntegerValue;
            DB.Cfg.Set("customized_remark_exchange_repeat", repeat);
            DB.Cfg.Set("customized_remark_exchange_interval", interval);
            this.Alert("保存成功", false, Global.Title);
        }
        #endregion
    }
}
