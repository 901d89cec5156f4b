/*
 * Drives a three-step alarm-stock settings window, with three more step images that open other
 * windows through the main window. Step one highlights the stored sales summary type and only
 * flags a different click. Step two edits global settings whose controls carry keys prefixed
 * "all_"; these are loaded from and written to the alarm_stock settings class. Step three edits
 * rules for the rows checked in the current brand or class list and writes them through the goods
 * brand or class services. The handlers share the step, panel and step1Changed fields, warn before
 * unsaved edits are dropped, and keep the formula previews in step with the fields. isRefreshDone
 * blocks closing while an alarm refresh call runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// The Window attribute binds this class to its HTML view. The ids, classes and [key] fields
    /// queried below (#step1..#step6, .step1..step3, #brand_alarm_list, #class_alarm_list and the
    /// editor keys) must exist in that view for the handlers to find them.
    /// </summary>
    [Window(View = "setting/stock/alarm_stock_setting.html", Title = "警戒库存", Style = Style.WS_OVERLAPPED, Width = 900, Height = 600)]
    class AlarmStockSettingWindow : BaseWindow<object>
    {
        private bool isRefreshDone = true;         //标识是否计算完毕
        /// <summary>
        /// Debounce flag for OnAlertWarning. It is set false while its "select a brand/class" alert
        /// is handled and set back by a 500 ms timer, so a burst of change events raises that alert
        /// once.
        /// </summary>
        private bool timeGapAlert = true;
        /// <summary>
        /// Name of the visible step, "step1" to "step3". It starts as "step2", and checkParam,
        /// saveSetting and onClickSave branch on it, so it must match the panel OnClickStep123 last
        /// showed. Steps 4 to 6 never change it.
        /// </summary>
        private string step = "step2";
        /// <summary>
        /// Indexed by the numeric sales summary type: 0 gives "consign", 1 "trade", 2 "pay",
        /// matching the case pairs in step1OnLoad. The stored type therefore has to lie in 0..2, or
        /// the lookup in OnClickPayConsign throws.
        /// </summary>
        private List<string> step1List = new List<string>() { "consign", "trade", "pay" };
        /// <summary>
        /// Either "brand" or "class". It is spliced into selectors such as "#brand_alarm_list" and
        /// field names such as "brand_name", and it picks which update service saveSetting calls.
        /// Only OnClickPanel changes it.
        /// </summary>
        private string panel = "brand";
        /// <summary>
        /// Read once when the window is built and kept as a string. Both its digit form ("0".."2")
        /// and the step1List index derived from it refer to the setting as it was when the window
        /// opened.
        /// </summary>
        private string salesSummaryType = DB.Cfg.Get("sales_summary_type", 0).ToString();
        /// <summary>
        /// Holds column-named values for step-three saves. Because it is a field, keys from earlier
        /// saves stay in it, and each save overwrites the keys it finds. applyToBC declares a local
        /// of the same name, which hides this field inside that method.
        /// </summary>
        IDictionary<string, object> pars = new Dictionary<string, object>();
        /// <summary>
        /// Persisted local preference; true means the guide text is collapsed. OnClickShrink flips
        /// and stores it, and onloadDetail renders it.
        /// </summary>
        private bool isShrink = LDB.Cfg.Get("stock_alarm_shrink", false);
        /// <summary>
        /// True when the step-one image last clicked differs from the stored sales summary type. It
        /// drives the leave-step prompt in OnClickStep123 and the alert in saveSetting; nothing in
        /// this class writes the new type back.
        /// </summary>
        private bool step1Changed = false;

        public AlarmStockSettingWindow()
        {

        }

        /// <summary>
        /// Passing an empty step makes stepOnLoad run all three step loaders, so every panel is
        /// filled once, including the hidden ones.
        /// </summary>
        protected override void OnLoad()
        {
            stepOnLoad(string.Empty);
        }

        //首个窗口点击按钮跳转后续窗口
        [MouseClick("#step1,#step2,#step3,#step4,#step5,#step6")]
        private void OnClickStep123(Element e)
        {
            // The clicked image's id decides the target. The switch below may cancel the move with
            // return, or, in step one, redirect it back to "step1".
            var id = e.Attr("id");
            // The guards are keyed on the step being left, not the target, and each one skips its
            // prompt when the current step's own image is clicked.
            switch (step)
            {
                case "step1":
                    //1操作为查看其他内容时，点击切换的内容不为当前店铺且更改为修改过才弹出提示
                    if (!"step1".Equals(id) && step1Changed)
                    {
                        // Yes drops the pending choice: the flag clears and the images go back to
                        // the stored type. No rewrites the target to "step1", so the code below
                        // stays on step one.
                        if (Confirm("未保存当前内容跳转下一步，当前页面的改动内容不生效，是否确认跳转", CommonUtils.DefaultCaption))
                        {
                            step1Changed = false;
                            step1OnLoad(salesSummaryType);
                        }
                        else
                        {
                            id = "step1";
                        }
                    }
                    break;
                case "step2":
                    // Step two detects edits through a "changed" attribute on keyed controls under
                    // .step2; a single one is enough to prompt.
                    if (!"step2".Equals(id) && Q(".step2").Q("[key][changed]") != null)  //若销售展示设置发生了变化(新增了changed属性)
                    {
                        if (Confirm("未保存当前内容跳转其余页面，当前页面的改动内容不生效，是否确认跳转", CommonUtils.DefaultCaption))
                        {
                            // Changed markers are cleared only when moving to another step of this
                            // window. For steps 4 to 6 another window opens and this one keeps its
                            // markers.
                            if ("step1" == id || "step2" == id || "step3" == id)
                            {
                                ForEach(element =>
                                {
                                    element.RemoveAttr("changed");
                                }, "[key][changed]");
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                    break;
                case "step3":
                    // Step three has no changed marker. It treats checked rows in the lists as
                    // pending work.
                    var hasAttr = Q("#brand_alarm_list>tr:not(.header):checked") != null || Q("#class_alarm_list>tr:not(.header):checked") != null;
                    // The prompt appears only when leaving step three with rows checked in the
                    // current panel's list. A checked row that is only in the other panel's list
                    // does not prompt.
                    if (hasAttr &&  !"step3".Equals(id) && Q("#" + panel + "_alarm_list>tr:not(.header):checked") != null)  //若设置品牌/分类警戒库存发生了变化(新增了changed属性)
                    {
                        if (Confirm("未保存当前页面，改动内容不生效，是否确认跳转", CommonUtils.DefaultCaption))
                        {
                            if ("step1" == id || "step2" == id || "step3" == id)
                            {
                                ForEach(element =>
                                {
                                    element.RemoveAttr("changed");
                                }, "[key][changed]");
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                    break;
            }
            // For steps 1 to 3, every tab image is reset and every panel hidden before the chosen
            // one is lit and shown. step is updated before stepOnLoad refills that panel, so the
            // loaders and later saves see the new step.
            if ("step1" == id || "step2" == id || "step3" == id)
            {
                for (int i = 1; i <= 3; i++)
                {
                    Q("#step" + i).SetAttr("src", "alarm_stock_pic/step" + i + ".png");
                    Q(".step" + i).SetStyleAttr("display", "none");
                }

                Q("#" + id).SetAttr("src", "alarm_stock_pic/" + id + "_light.png");
                Q("." + id).SetStyleAttr("display", "block");

                step = id;
                stepOnLoad(id);
            }
            else if ("step4" == id)
            {
                // Steps 4 to 6 ask the window named "MainWindow" to open another window; step and
                // the visible panel stay as they are. Step 6 also passes "purchase" as an
                // argument.
                Window.FromName("MainWindow").Xcall("Open", "StockAlarmWindow");
            }
            else if ("step5" == id)
            {
                Window.FromName("MainWindow").Xcall("Open", "ActivitySalesVolumeWindow");
            }
            else if ("step6" == id)
            {
                Window.FromName("MainWindow").Xcall("Open", "SysConfigWindow", "purchase");
            }

        }

        //切换说明界面详细描述的展开、收起
        [MouseClick("#tip2")]
        private void OnClickShrink()
        {
            if (isShrink)
            {
                isShrink = false;
            }
            else
            {
                isShrink = true;
            }
            // The new state is stored in LDB.Cfg before rendering, so the window opens the next
            // time in the same expanded or collapsed form.
            LDB.Cfg.Set("stock_alarm_shrink", isShrink);
            onloadDetail();
        }


        //说明界面详细描述的展开、收起功能
        private void onloadDetail()
        {
            // Expanded shows the six text blocks and a 195px guide with a non-repeating
            // background. Collapsed hides them, shrinks the guide to 150px and lets the background
            // repeat.
            if (!isShrink)
            {
                Q("#tip2").SetText("收起︿");
                Q(".text1").SetStyleAttr("display", "block");
                Q(".text2").SetStyleAttr("display", "block");
                Q(".text3").SetStyleAttr("display", "block");
                Q(".text4").SetStyleAttr("display", "block");
                Q(".text5").SetStyleAttr("display", "block");
                Q(".text6").SetStyleAttr("display", "block");
                Q("#setting_guide").SetStyleAttr("height", "195px");
                Q("#setting_guide").SetStyleAttr("background-repeat", "no-repeat");
            }
            else
            {
                Q("#tip2").SetText("展开﹀");
                Q(".text1").SetStyleAttr("display", "none");
                Q(".text2").SetStyleAttr("display", "none");
                Q(".text3").SetStyleAttr("display", "none");
                Q(".text4").SetStyleAttr("display", "none");
                Q(".text5").SetStyleAttr("display", "none");
                Q(".text6").SetStyleAttr("display", "none");
                Q("#setting_guide").SetStyleAttr("height", "150px");
                Q("#setting_guide").SetStyleAttr("background-repeat", "repeat");
            }
        }

        [MouseClick("#consign,#pay,#trade")]
        private void OnClickPayConsign(Element e)
        {
            var id = e.Attr("id");
            // Example: with stored type "1", step1List gives "trade". Clicking #trade clears
            // step1Changed, while clicking #pay or #consign sets it. Either way the clicked id
            // goes to step1OnLoad, so its image is highlighted.
            int type = (salesSummaryType.ToInteger());
            string attr = step1List[type];
            if (id == attr)
            {
                step1Changed = false;
            }
            else
            {
                step1Changed = true;
            }
            step1OnLoad(id);
        }

        //全局记载方法
        private void stepOnLoad(string loadStep = "")
        {
            // The guide is re-rendered on every step load, so its collapsed state always matches
            // isShrink.
            onloadDetail();             //首部进度条
            switch (loadStep)
            {
                case "step1":
                    step1OnLoad(salesSummaryType);
                    break;
                case "step2":
                    step2OnLoad();
                    break;
                case "step3":
                    step3OnLoad();
                    break;
                // This branch also covers the empty string passed from OnLoad. Its step1OnLoad()
                // call passes "", which matches no case there, so the step-one images keep what
                // the view declares.
                default:
                    step1OnLoad();
                    step2OnLoad();
                    step3OnLoad();
                    break;
            }

        }

        //步骤一加载方法
        private void step1OnLoad(string type = "")
        {
            onloadDetail();
            // Each case pair accepts either the numeric stored type or the image id, so both the
            // saved setting and a click can highlight an option. The chosen image gets its _check
            // picture and the other two are reset; any other value leaves all three unchanged.
            switch (type)
            {
                case "0":
                case "consign":
                    {
                        Q("#consign").SetAttr("src", "alarm_stock_pic/consign_check.png");
                        Q("#pay").SetAttr("src", "alarm_stock_pic/pay.png");
                        Q("#trade").SetAttr("src", "alarm_stock_pic/trade.png");
                        
                    }
                    break;
                case "1":
                case "trade":
                    {
                        Q("#trade").SetAttr("src", "alarm_stock_pic/trade_check.png");
                        Q("#pay").SetAttr("src", "alarm_stock_pic/pay.png");
                        Q("#consign").SetAttr("src", "alarm_stock_pic/consign.png");
                    }
                    break;
                case "2":
                case "pay":
                    {
                        Q("#pay").SetAttr("src", "alarm_stock_pic/pay_check.png");
                        Q("#consign").SetAttr("src", "alarm_stock_pic/consign.png");
                        Q("#trade").SetAttr("src", "alarm_stock_pic/trade.png");
                    }
                    break;
            }
        }

        //步骤二加载方法
        private void step2OnLoad()
        {
            // Each row of the alarm_stock settings class carries a key and a value. The control is
            // found by prefixing "all_", the same prefix saveSetting strips before writing, and
            // rows without a matching control are skipped.
            foreach (Row row in DB.Rows("setting.SysSetting.queryByClass", "alarm_stock"))
            {
                string name = "all_" + (string)row["key"];
                Element el = Q(string.Format("[key={0}]", name));
                if (null == el)
                {
                    continue;
                }
                object val = row["value"];
                // A control of type 0 is filled by checking the element whose name is the key and
                // whose value equals the stored value. For example, key all_alarm_stock_type with
                // value 3 checks [name=all_alarm_stock_type][value='3']. Other controls take the
                // value directly.
                if (el.CtrlType() == 0)
                {
                    el = Q(string.Format("[name={0}][value='{1}']", name, val));
                    if (null != el)
                    {
                        el.SetValue(true);
                    }
                }
                else
                {
                    el.SetValue(val);
                }
            }
            // Once the values are in, the two radio handlers show the matching panels and the
            // preview updaters refresh the formula text. allPurchaseFixrateValueCheck must run
            // before allAlarmStockDaysUpperCheck, because the latter reads the Y that the former
            // writes into #char_Y.
            OnClickFixrate();
            OnClickAlarm();

            allPurchaseFixrateValueCheck();
            allPurchaseFixrateAddValueCheck();
            allAlarmStockDaysUpperCheck();
            allPurchaseFixrateCycleCheck();
            alarmStockCheck();                
        }

        //步骤三加载方法
        private void step3OnLoad()
        {
            // Only rows checked in the current panel's list are unchecked. Both the checked
            // attribute and the checked state are removed, and then the editor is cleared.
            ForEach(tr => { tr.RemoveAttr("checked").SetState(0, ElementState.STATE_CHECKED); }, "#" + panel + "_alarm_list>tr:not(.header):checked");
            clearStep3Fieldset();
        }

        //Table勾选品牌分类，表格记载勾选的品牌/分类
        [MouseClick("#brand,#class")]
        private void OnClickBCTable()
        {
            // Rebuilds the summary of checked rows from scratch. #bc_list is emptied, then a div
            // holding each checked row's name is inserted in row order, with index giving each
            // div's position.
            Element areaEl = Q("#bc_list");
            Q("#bc_list").Clear();
            int index = 0;
            ForEach(tr =>
            {
                // Only the first checked row fills the editor. With several rows checked, the
                // fields show that row's values, and a save applies the edited values to every
                // checked row.
                if (index == 0)
                {
                    step3FieldsetOnLoad(tr);

                }
                var name = tr.Field(panel + "_name").StringValue;
                //创建品牌/分类span
                var span = new Element("div").SetText(name).SetAttr("style", "margin:5px 5px 5px 5px;");
                areaEl.Insert(span, index++);
            }, "#" + panel + "_alarm_list>tr:not(.header):checked");
            //将品牌/分类span插入Element中
            if (Q("#" + panel + "_alarm_list>tr:not(.header):checked") == null)
            {
                clearStep3Fieldset();
            }
        }

        //Tr加载获取并展示的方法
        private void step3FieldsetOnLoad(Element tr)
        {
            // The two type codes come from the row's data, and the other values come from its
            // displayed cell fields.
            int purchaseFixrateType = tr.GetData("sales_rate_type");
            int alarmStockType = tr.GetData("alarm_type");
            decimal purchaseFixrateValue = tr.Field("sales_rate").DecimalValue;
            // The stored rate is a multiplier, and the editor also shows it as a percentage. For
            // example, 1.2 gives (1.2 − 1) × 100 = 20.
            decimal purchaseFixrate = (purchaseFixrateValue - 1) * 100;
            int purchaseFixrateCycle = tr.Field("sales_rate_cycle").IntegerValue;
            int alarmStockDaysUpper = tr.Field("alarm_days_upper").IntegerValue;
            int alarmStockDays = tr.Field("alarm_days").IntegerValue;
            int alarmStockCycleDays = tr.Field("cycle_days").IntegerValue;
            int alarmStockMaxDays = tr.Field("max_days").IntegerValue;
            int alarmStockMinDays = tr.Field("min_days").IntegerValue;
            // Weight cells display a percent sign, which is stripped before conversion, so "30%"
            // becomes 30.
            int alarmStockNum7Weight = (tr.Field("num7_weight").StringValue.Replace("%", string.Empty)).ToInteger();
            int alarmStockNum14Weight = (tr.Field("num14_weight").StringValue.Replace("%", string.Empty)).ToInteger();
            int alarmStockNum30Weight = (tr.Field("num30_weight").StringValue.Replace("%", string.Empty)).ToInteger();
            Q(string.Format("[name=purchase_fixrate_type][value={0}]", purchaseFixrateType)).SetValue(true);
            Q(string.Format("[name=alarm_stock_type][value={0}]", alarmStockType)).SetValue(true);
            Q("[key='purchase_fixrate_value']").SetValue(purchaseFixrateValue.ToString());
            Q("[key='purchase_fixrate_add_value']").SetValue(purchaseFixrate.ToString());
            Q("[key='purchase_fixrate_cycle']").SetValue(purchaseFixrateCycle.ToString());
            Q("[key='alarm_stock_days_upper']").SetValue(alarmStockDaysUpper.ToString());
            Q("[key='alarm_stock_days']").SetValue(alarmStockDays.ToString());
            Q("[key='alarm_stock_cycle_days']").SetValue(alarmStockCycleDays.ToString());
            Q("[key='alarm_stock_max_days']").SetValue(alarmStockMaxDays.ToString());
            Q("[key='alarm_stock_min_days']").SetValue(alarmStockMinDays.ToString());
            Q("[key='alarm_stock_num7_weight']").SetValue(alarmStockNum7Weight.ToString());
            Q("[key='alarm_stock_num14_weight']").SetValue(alarmStockNum14Weight.ToString());
            Q("[key='alarm_stock_num30_weight']").SetValue(alarmStockNum30Weight.ToString());

            // Alarm types 3 and 4 disable the rate-type choice, and other types enable it.
            // OnClickAlarm applies the same rule to step two, and OnAlertWarning applies it after
            // each editor change.
            int showRadio = Q("widget[name=alarm_stock_type]:checked").AttrInt("value");
            Q("[key=purchase_fixrate_type]").ChangeState(showRadio == 3 || showRadio == 4, ElementState.STATE_DISABLED);
        }

        //品牌分类面板点击切换后切换勾选的品牌分类到其他面板上
        [MouseUp("#panel > div")]
        private void OnClickPanel()
        {
            // The tab now marked current is compared with panel, so clicking the tab already in
            // use does nothing.
            string clickedPanel = Q(".strip > [panel]:current").Attr("panel");
            if (clickedPanel != panel)
            {
                // Confirm is only evaluated when the current list has checked rows, because &&
                // short-circuits. Switching away from an empty selection therefore never prompts.
                if (Q("#" + panel + "_alarm_list>tr:not(.header):checked") != null && Confirm("未保存当前页面，改动内容不生效，是否确认跳转", CommonUtils.DefaultCaption))
                {
                    string panelName = "分类";
                    if (clickedPanel == "brand")
                    {
                        panelName = "品牌";
                    }
                    Q("#check_panel").SetText("已选中" + panelName);
                    // The list being left is reloaded and the summary rebuilt before panel takes
                    // the new value.
                    Q("#" + panel + "_alarm_list").DbRefresh();
                    OnClickBCTable();
                    panel = clickedPanel;
                }
                else if (Q("#" + panel + "_alarm_list>tr:not(.header):checked") != null)
                {
                    // Declining puts the tab selection back. The clicked tab loses "selected", the
                    // old tab regains it and is re-activated by a posted ACTIVATE_CHILD event, so
                    // panel and the visible tab still agree.
                    Q("[panel=" + clickedPanel + "]").RemoveAttr("selected");
                    Q("[panel=" + panel + "]").SetAttr("selected", string.Empty);
                    Q("[panel=" + panel + "]").PostEvent(BehaviorEvents.ACTIVATE_CHILD, new IntPtr(), 0);
                }
                else
                {
                    // With no checked rows, the switch happens without asking, by the same steps
                    // as the confirmed branch.
                    string panelName = "分类";
                    if (clickedPanel == "brand")
                    {
                        panelName = "品牌";
                    }
                    Q("#check_panel").SetText("已选中" + panelName);
                    Q("#" + panel + "_alarm_list").DbRefresh();
                    OnClickBCTable();
                    panel = clickedPanel;
                }
            }
        }

        //清空品牌分类面板
        private void clearStep3Fieldset()
        {
            // Clears the step-three editor. Both radio groups lose their checked choice, each
            // element under .step3 that A("edit") returns gets empty text, and the summary list is
            // emptied.
            Element purchaseFixrateType = Q("widget[name=purchase_fixrate_type]:checked");
            Element alarmStockType = Q("widget[name=alarm_stock_type]:checked");
            if (purchaseFixrateType != null) { purchaseFixrateType.RemoveAttr("checked").SetState(0, ElementState.STATE_CHECKED); }
            if (alarmStockType != null) { alarmStockType.RemoveAttr("checked").SetState(0, ElementState.STATE_CHECKED); }
            Q(".step3").A("edit").ForEach(element => element.SetText(string.Empty));
            Q("#bc_list").Clear();
        }

        //状态一变更其余界面展示
        [ButtonStateChanged("[name='all_purchase_fixrate_type']")]
        protected void OnClickFixrate()
        {
            // Rate type 1 shows #open_1, and any other value shows #open_2. step2OnLoad also calls
            // this method after filling the controls.
            int fixrateType = Q("[name=all_purchase_fixrate_type]:checked").AttrInt("value");
            if (fixrateType == 1)
            {
                Q("#open_1").SetStyleAttr("display", "block");
                Q("#open_2").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#open_1").SetStyleAttr("display", "none");
                Q("#open_2").SetStyleAttr("display", "block");
            }
        }

        //状态二变更其余界面展示
        [ButtonStateChanged("[name='all_alarm_stock_type']")]
        protected void OnClickAlarm()
        {
            int alarmStockType = Q("[name=all_alarm_stock_type]:checked").AttrInt("value");
            // Types 1 and 2 hide both extra panels, 3 shows #open_3 and 4 shows #open_4. Any other
            // value leaves them as they were.
            switch (alarmStockType)
            {
                case 1:
                case 2:
                    {
                        Q("#open_3").SetStyleAttr("display", "none");
                        Q("#open_4").SetStyleAttr("display", "none");
                    }
                    break;
                case 3:
                    {
                        Q("#open_3").SetStyleAttr("display", "block");
                        Q("#open_4").SetStyleAttr("display", "none");
                    }
                    break;
                case 4:
                    {
                        Q("#open_3").SetStyleAttr("display", "none");
                        Q("#open_4").SetStyleAttr("display", "block");
                    }
                    break;

            }
            // Re-reads the checked global alarm type and disables the global rate-type choice for
            // types 3 and 4.
            int showRadio = Q("widget[name=all_alarm_stock_type]:checked").AttrInt("value");
            Q("[key=all_purchase_fixrate_type]").ChangeState(showRadio == 3 || showRadio == 4, ElementState.STATE_DISABLED);
        }

        //状态一与状态二变更调用字段改变验证
        [ButtonStateChanged("[name='purchase_fixrate_type'],[name='alarm_stock_type']")]
        [EditValueChanged("[key='purchase_fixrate_value'],[key='purchase_fixrate_add_value'],[key='purchase_fixrate_cycle'],[key='alarm_stock_days_upper'],[key='alarm_stock_days'],[key='alarm_stock_cycle_days'],[key='alarm_stock_max_days'],[key='alarm_stock_min_days'],[key='alarm_stock_num7_weight'],[key='alarm_stock_num14_weight'],[key='alarm_stock_num30_weight']")]
        protected void OnAlertWarning(Element e)
        {
            // Handles every change in the step-three editor. Without a checked row in either list,
            // the change has nothing to apply to, so the user is alerted and the editor cleared.
            var key = e.Attr("key");
            if (Q("#brand_alarm_list>tr:not(.header):checked") == null && Q("#class_alarm_list>tr:not(.header):checked") == null && timeGapAlert)
            {
                timeGapAlert = false;
                Alert("请选择品牌/分类");
                clearStep3Fieldset();
                //设置0.5S防止弹出两次提示
                Window.SetTimeout(() =>
                {
                    timeGapAlert = true;
                }, 500);
                return;
            }
            // Only the two rate fields need syncing, and each writes the other: editing the
            // multiplier fills the percentage and the reverse.
            switch (key)
            {
                case "purchase_fixrate_value":
                    //警戒设置固定倍数与对应百分比同步
                    purchaseFixrateValueCheck();
                    break;
                case "purchase_fixrate_add_value":
                    purchaseFixrateValueAddCheck();
                    break;
            }
            //调用重置
            int showRadio = Q("widget[name=alarm_stock_type]:checked").AttrInt("value");
            Q("[key=purchase_fixrate_type]").ChangeState(showRadio == 3 || showRadio == 4, ElementState.STATE_DISABLED);
        }

        //警戒设置高级设置动态展示微调设置面板固定倍数与对应百分比同步
        private void purchaseFixrateValueCheck()
        {
            // An empty multiplier empties the percentage; otherwise, for example, 1.5 becomes (1.5
            // − 1) × 100 = 50. double.Parse throws on text it cannot read.
            string purchaseFixrateValue = Q("[key='purchase_fixrate_value']").StringValue;
            if (purchaseFixrateValue == string.Empty)
            {
                Q("[key='purchase_fixrate_add_value']").SetValue(string.Empty);
            }
            else
            {
                double val = double.Parse(purchaseFixrateValue);
                double add_val = (val - 1) * 100;
                Q("[key='purchase_fixrate_add_value']").SetValue(add_val.ToString());
            }
        }

        //警戒设置高级设置动态展示微调设置面板固定倍数与对应百分比同步
        private void purchaseFixrateValueAddCheck()
        {
            string purchaseFixrateAddValue = Q("[key='purchase_fixrate_add_value']").StringValue;
            // A lone "-" cannot be parsed, so it is treated like an empty field. Otherwise 20
            // gives 20 / 100 + 1 = 1.2, and −10 gives 0.9.
            if (purchaseFixrateAddValue == string.Empty || purchaseFixrateAddValue == "-")
            {
                Q("[key='purchase_fixrate_value']").SetValue(string.Empty);
            }
            else
            {
                double val = double.Parse(purchaseFixrateAddValue);
                double value = val / 100 + 1;
                Q("[key='purchase_fixrate_value']").SetValue(value.ToString());
            }
        }

        //微调设置活动期间备货倍数调用发生改变的方法
        [EditValueChanged("#all_purchase_fixrate_value")]
        private void allPurchaseFixrateValueCheck()
        {
            // Feeds the step-two formula preview. X is the multiplier, Y its 30th root rounded to
            // 4 places, and Z is the unrounded root raised to the value of
            // #all_alarm_stock_days_upper. For example, X = 2 gives Y = 1.0234, and with 7 there Z
            // = 2^(7/30) ≈ 1.1755. An empty field puts the letters back.
            var value = Q("#all_purchase_fixrate_value").StringValue;
            var upper = Q("#all_alarm_stock_days_upper").StringValue;
            if (value == string.Empty)
            {
                Q("#char_X").SetText("X");
                Q("#char_Y").SetText("Y");
                Q("#char_Y2").SetText("Y");
                Q("#char_Z").SetText("Z");
                Q("#char_Z2").SetText("Z");
                Q("#all_purchase_fixrate_add_value").SetValue(string.Empty);
            }
            else
            {
                double val = double.Parse(value);
                double exp1 = (double)1 / 30;
                double yValue = Math.Round(Math.Pow(val, exp1), 4);
                Q("#char_X").SetText(val);
                Q("#char_Y").SetText(yValue);
                Q("#char_Y2").SetText(yValue);
                // Z needs both fields; while the days field is empty, Z keeps its previous text.
                if (upper != string.Empty)
                {
                    double exp2 = double.Parse(upper);
                    double zValue = Math.Round(Math.Pow(Math.Pow(val, exp1), exp2), 4);
                    Q("#char_Z").SetText(zValue);
                    Q("#char_Z2").SetText(zValue);
                }
                // The percentage field is kept in step, so X = 2 shows 100.
                double add_val = (val - 1) * 100;
                Q("#all_purchase_fixrate_add_value").SetValue(add_val.ToString());
            }
        }

        //微调设置活动期间比倍动态添加调用对应调用方法
        [EditValueChanged("#all_purchase_fixrate_add_value")]
        private void allPurchaseFixrateAddValueCheck()
        {
            var add_value = Q("#all_purchase_fixrate_add_value").StringValue;
            var upper = Q("#all_alarm_stock_days_upper").StringValue;
            if (add_value == string.Empty || add_value == "-")
            {
                Q("#char_X").SetText("X");
                Q("#char_Y").SetText("Y");
                Q("#char_Y2").SetText("Y");
                Q("#char_Z").SetText("Z");
                Q("#char_Z2").SetText("Z");
                Q("#all_purchase_fixrate_value").SetValue(string.Empty);
            }
            else
            {
                // Same preview worked from the percentage side. For example, 50 gives X = 1.5 and
                // Y = 1.5^(1/30) ≈ 1.0136, and X is also written back into the multiplier field.
                double val = double.Parse(add_value);
                double cal = val / 100 + 1;
                double exp1 = (double)1 / 30;
                double yValue = Math.Round(Math.Pow(cal, exp1), 4);
                Q("#char_X").SetText(cal);
                Q("#char_Y").SetText(yValue);
                Q("#char_Y2").SetText(yValue);
                Q("#all_purchase_fixrate_value").SetValue(cal.ToString());
                if (upper != string.Empty)
                {
                    double exp2 = double.Parse(upper);
                    double zValue = Math.Round(Math.Pow(Math.Pow(cal, exp1), exp2), 4);
                    Q("#char_Z").SetText(zValue);
                    Q("#char_Z2").SetText(zValue);
                }
            }
        }

        //微调销售计算周期调用对应发生改变的方法
        [EditValueChanged("#all_purchase_fixrate_cycle")]
        private void allPurchaseFixrateCycleCheck()
        {
            // Every M placeholder shows the cycle and #char_2M shows its double, so 15 shows 15
            // and 30. An empty field restores the letters.
            var cycle = Q("#all_purchase_fixrate_cycle").StringValue;
            if (cycle == string.Empty)
            {
                //微调设置备货计算周期
                Q("#char_M").SetText("M");
                Q("#char_M2").SetText("M");
                Q("#char_M3").SetText("M");
                Q("#char_M4").SetText("M");
                Q("#char_M5").SetText("M");
                Q("#char_M6").SetText("M");
                Q("#char_M7").SetText("M");
                Q("#char_2M").SetText("2M");
            }
            else
            {
                //微调设置备货计算周期
                int val = cycle.ToInteger();
                Q("#char_M").SetText(val);
                Q("#char_M2").SetText(val);
                Q("#char_M3").SetText(val);
                Q("#char_M4").SetText(val);
                Q("#char_M5").SetText(val);
                Q("#char_M6").SetText(val);
                Q("#char_M7").SetText(val);
                Q("#char_2M").SetText(val * 2);
            }
        }

        //微调警戒设置下限天数调用方法
        [EditValueChanged("#all_alarm_stock_days_upper")]
        private void allAlarmStockDaysUpperCheck()
        {
            // Y is read from the preview text, so this depends on one of the multiplier updaters
            // having filled it. While it still shows the letter "Y", no Z is computed.
            var char_Y = Q("#char_Y").StringValue;
            var upper = Q("#all_alarm_stock_days_upper").StringValue;
            if (upper == string.Empty)
            {
                //微调警戒计算天数
                Q("#char_N").SetText("N");
                Q("#char_N2").SetText("N");
                Q("#char_N3").SetText("N");
                Q("#char_N4").SetText("N");
                Q("#char_N5").SetText("N");
                Q("#char_N6").SetText("N");
                Q("#char_N7").SetText("N");
                // N8 and N9 fall back to a phrase instead of a letter when the field is empty.
                Q("#char_N8").SetText("警戒库存天数");
                Q("#char_N9").SetText("警戒库存天数");
                Q("#char_Z").SetText("Z");
                Q("#char_Z2").SetText("Z");
            }
            else
            {
                //微调警戒计算天数
                double val = double.Parse(upper);
                Q("#char_N").SetText(val);
                Q("#char_N2").SetText(val);
                Q("#char_N3").SetText(val);
                Q("#char_N4").SetText(val);
                Q("#char_N5").SetText(val);
                Q("#char_N6").SetText(val);
                Q("#char_N7").SetText(val);
                Q("#char_N8").SetText(val);
                Q("#char_N9").SetText(val);
                if (char_Y != "Y")
                {
                    double yValue = double.Parse(char_Y);
                    // Here Y is the displayed 4-place value, so Z can differ from the one the
                    // multiplier updaters compute from the unrounded root. For example, Y = 1.0234
                    // with 7 gives 1.0234^7 ≈ 1.1758, against 2^(7/30) ≈ 1.1755 there.
                    double zValue = Math.Round(Math.Pow(yValue, val), 4);
                    Q("#char_Z").SetText(zValue);
                    Q("#char_Z2").SetText(zValue);
                }
            }
        }

        //微调警戒设置发生改变的方法
        [EditValueChanged("#all_alarm_stock_cycle_days,#all_alarm_stock_max_days,#all_alarm_stock_min_days,#all_alarm_stock_num7_weight,#all_alarm_stock_num14_weight,#all_alarm_stock_num30_weight")]
        private void alarmStockCheck()
        {
            // Copies six step-two fields into their preview spans, each handled on its own. An
            // empty field restores its own placeholder letter without affecting the others.
            var cycle = Q("#all_alarm_stock_cycle_days").StringValue;
            var max = Q("#all_alarm_stock_max_days").StringValue;
            var min = Q("#all_alarm_stock_min_days").StringValue;
            var num7 = Q("#all_alarm_stock_num7_weight").StringValue;
            var num14 = Q("#all_alarm_stock_num14_weight").StringValue;
            var num30 = Q("#all_alarm_stock_num30_weight").StringValue;
            if (cycle == string.Empty)
            {
                //微调警戒计算周期
                Q("#char_T1").SetText("N");
                Q("#char_T2").SetText("N");
            }
            else
            {
                //微调警戒计算周期
                var val = cycle.ToInteger();
                Q("#char_T1").SetText(val);
                Q("#char_T2").SetText(val);
            }
            if (max == string.Empty)
            {
                //微调警戒分布最大天数
                Q("#char_max1").SetText("X");
                Q("#char_max2").SetText("X");
            }
            else
            {
                //微调警戒分布最大天数
                var val = max.ToInteger();
                Q("#char_max1").SetText(val);
                Q("#char_max2").SetText(val);
            }
            if (min == string.Empty)
            {
                //微调警戒分布天数
                Q("#char_min1").SetText("Y");
                Q("#char_min2").SetText("Y");
            }
            else
            {                
                //微调警戒分布天数
                var val = min.ToInteger();
                Q("#char_min1").SetText(val);
                Q("#char_min2").SetText(val);
            }
            if (num7 == string.Empty)
            {
                //微调警戒分布百分比
                Q("#sevenRate").SetText("X");
            }
            else
            {
                //微调警戒分布百分比
                var val = num7.ToInteger();
                Q("#sevenRate").SetText(val);
            }
            if (num14 == string.Empty)
            {
                Q("#fourteenRate").SetText("Y");
            }
            else
            {
                var val = num14.ToInteger();
                Q("#fourteenRate").SetText(val);
            }
            if (num30 == string.Empty)
            {
                Q("#thirtynRate").SetText("Z");
            }
            else
            {
                var val = num30.ToInteger();
                Q("#thirtynRate").SetText(val);
            }
        }

        //当品牌下的分类超50时提出警告
        [Command("#batch_setting_alarm")]
        private void OnClickBatchSettingAlarm()
        {
            // Works on the class list whichever panel is current. Row ids come from
            // SelectedRowsId(false), and either no id or more than 50 stops with an alert.
            Element brands = Q("#class_alarm_list");
            var ids = brands.SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要设置警戒库存的分类!");
                return;
            }
            if (ids.Count > 50)
            {
                Alert("批量设置分类警戒库存条数不可超过50");
                return;
            }
            // The dialog is pre-filled from the single row SelectedRow returns, while p.ids
            // carries every selected id.
            Element tr = brands.SelectedRow(); //单行数据
            var p = new AlarmBrandSettingParams();
            string title = "设置分类下警戒库存";

            p.ids = ids;
            p.alarmType =tr.GetData("alarm_type"); //警戒方式
            p.alarmDays =tr.Field("alarm_days").IntegerValue; //预警天数
            p.alarmDaysUpper =tr.Field("alarm_days_upper").IntegerValue;; //预警天数下限
            p.salesRateType = tr.GetData("sales_rate_type");   //销量计算方式
            p.salesRate = tr.Field("sales_rate").DecimalValue; //月销售率或动态增长比例
            p.salesRateCycle = tr.Field("sales_rate_cycle").IntegerValue;  //动态增长倍率计算周期
            p.cycleDays = tr.Field("cycle_days").IntegerValue;   //计算周期天数
            p.maxDays = tr.Field("max_days").IntegerValue; //去掉的最高天数 
            p.minDays =tr.Field("min_days").IntegerValue; //去掉的最低天数
            // Percent signs are stripped from the weight cells, as in step3FieldsetOnLoad.
            p.num7Weight =(tr.Field("num7_weight").StringValue.Replace("%",string.Empty)).ToInteger(); //销量权重 ：最近销量比例
            p.num14Weight =(tr.Field("num14_weight").StringValue.Replace("%",string.Empty)).ToInteger();  
            p.num30Weight =(tr.Field("num30_weight").StringValue.Replace("%",string.Empty)).ToInteger();

            // The class list is reloaded only when the dialog ends with IDOK; any other result
            // leaves it unchanged.
            if (DoModal<AlarmBrandSettingWindow, AlarmBrandSettingParams>(null, p, title) == IDOK)
            {
                brands.DbRefresh();
            }
        }

        //保存点击应用与保存按钮调用方法
        [Click("#btn_save_brand, #btn_save_class, #btn_save")]
        private void onClickSave(Element e)
        {
            if (null == e)
            {
                return;
            }
            switch (e.Attr("id"))
            {
                //当前设置保存并应用到全品牌
                case "btn_save_brand":
                    // From step two, the brand and class buttons validate with checkParam(false),
                    // which accepts an unchanged form. The global settings are written only if
                    // something is marked changed, and the apply runs either way. From any other
                    // step they apply after one confirmation without validating.
                    if (step == "step2")
                    {
                        if (Confirm("是否保存设置并应用到全部品牌"))
                        {
                            if (!checkParam(false))
                            {
                                return;
                            }
                            if (Q(".step2").Q("[key][changed]") != null)
                            {
                                saveSetting();
                            }
                            applyToBC("brand");
                        }
                    }
                    else
                    {
                        if (Confirm("是否将全局设置应用到全部品牌"))
                        {
                            applyToBC("brand");
                        }
                    }
                    break;
                //当前设置保存并应用到全分类
                case "btn_save_class":
                    if (step == "step2")
                    {
                        if (Confirm("是否保存设置并应用到全部分类"))
                        {
                            if (!checkParam(false))
                            {
                                return;
                            }
                            if (Q(".step2").Q("[key][changed]") != null)
                            {
                                saveSetting();
                            }
                            applyToBC("class");
                        }
                    }
                    else
                    {
                        if (Confirm("是否将全局设置应用到全部分类"))
                        {
                            applyToBC("class");
                        }
                    }
                    break;
                case "btn_save":
                    if (step == "step2")
                    {
                        // In step two, btn_save uses checkParam(), which returns false without a
                        // message when nothing changed, so an unchanged form is not saved. In step
                        // three saveSetting runs its own checks, and in step one it only alerts.
                        if (!checkParam())
                        {
                            return;
                        }
                    }
                    saveSetting();
                    break;
            }
        }

        //全品牌/全分类设置应用
        private void applyToBC(string str)
        {
            //微调设置备货警戒数量的各种对应值
            Dictionary<string, object> pars = new Dictionary<string, object>();
            //备货计算周期
            string sales_rate_type = Q("[name=all_purchase_fixrate_type]:checked").Attr("value");
            // The two type codes come from the checked global radios and the other values from
            // keyed and id-addressed fields. IntegerValue and DecimalValue are read here, so
            // unreadable text surfaces as that call's failure.
            pars["sales_rate_type"] = sales_rate_type.ToInteger();
            //倍数/动态增长倍率
            pars["sales_rate"] = Q("[key=all_purchase_fixrate_value]").DecimalValue;
            //动态增长倍率计算周期	
            pars["sales_rate_cycle"] = Q("[key=all_purchase_fixrate_cycle]").IntegerValue;
            //警戒方式 1=警戒天数 2=动态增长比例 
            string alarm_type = Q("[name=all_alarm_stock_type]:checked").Attr("value");
            pars["alarm_type"] = alarm_type.ToInteger();
            //预警天数
            pars["alarm_days"] = Q("[key=all_alarm_stock_days]").IntegerValue;
            //预警天数下限
            pars["alarm_days_upper"] = Q("[key=all_alarm_stock_days_upper]").IntegerValue;
            //计算周期天数
            pars["cycle_days"] = Q("#cycle_days").IntegerValue; ;
            //去掉的最高天数
            pars["max_days"] = Q("#max_days").IntegerValue;
            //去掉的最低天数
            pars["min_days"] = Q("#min_days").IntegerValue;
            //销量权重
            pars["num7_weight"] = Q("#num7_weight").IntegerValue;
            pars["num14_weight"] = Q("#num14_weight").IntegerValue;
            pars["num30_weight"] = Q("#num30_weight").IntegerValue;
            //品牌/分类标识
            pars["type"] = str;
            // applyDefaultSetting is called with the "brand" or "class" flag. Afterwards both
            // lists are reloaded and the step-three editor reset, so no row checked before the
            // apply stays checked.
            DB.Exec("wms.StockSpec.applyDefaultSetting", str);

            Q("#brand_alarm_list").DbRefresh();
            Q("#class_alarm_list").DbRefresh();
            step3OnLoad();
        }

        //在保存前判断品牌/分类是否更改，若未更改不会展示保存成功提示，也增加验证在修改条件不成立时不发送数据至服务端
        private bool checkParam(bool isCheckChanged = true)
        {
            // Validate runs the view's own field checks first, and a failure there stops before
            // any rule below.
            if (!Validate(null, true))
            {
                return false;
            }
            if (step == "step2")
            {
                // Reading DecimalValue from both rate fields acts as a format probe. A
                // FormatException becomes an AlertException, so the caller is interrupted with a
                // message instead of receiving false.
                try
                {
                    decimal test1 = Q("[key=all_purchase_fixrate_value]").DecimalValue;
                    decimal test2 = Q("[key=all_purchase_fixrate_add_value]").DecimalValue;
                }
                catch (FormatException) { throw new AlertException("数值格式错误"); }

                // An unchanged form returns false without an alert, unless isCheckChanged is
                // false, as it is for the brand and class buttons.
                if (Q(".step2").Q("[key][changed]") == null && isCheckChanged)
                {
                    return false;
                }
                int purchaseFixrateType = Q("[name=all_purchase_fixrate_type]:checked").AttrInt("value");
                int alarmStockType = Q("[name=all_alarm_stock_type]:checked").AttrInt("value");
                decimal purchaseFixrateValue = Q("[key=all_purchase_fixrate_value]").DecimalValue;
                int alarmStockDays = Q("[key=all_alarm_stock_days]").IntegerValue;
                int alarmStockDaysUpper = Q("[key=all_alarm_stock_days_upper]").IntegerValue;
                int purchaseFixrateCycle = Q("[key=all_purchase_fixrate_cycle]").IntegerValue;
                int alarmStockCycleDays = Q("[key=all_alarm_stock_cycle_days]").IntegerValue;
                int alarmStockMaxDays = Q("[key=all_alarm_stock_max_days]").IntegerValue;
                int alarmStockMinDays = Q("[key=all_alarm_stock_min_days]").IntegerValue;
                int alarmStockNum7Weight = Q("[key=all_alarm_stock_num7_weight]").IntegerValue;
                int alarmStockNum14Weight = Q("[key=all_alarm_stock_num14_weight]").IntegerValue;
                int alarmStockNum30Weight = Q("[key=all_alarm_stock_num30_weight]").IntegerValue;
                Decimal group = Convert.ToDecimal(100);
                // Each rule has its own alert. Rate type 1 allows a rate up to 100, so 100 passes
                // and 100.5 fails. Rate type 2 needs a cycle of 1 to 365, and alarm type 2 needs 1
                // to 365 days.
                if (purchaseFixrateType == 1 && (purchaseFixrateValue.CompareTo(group)) == 1)
                {
                    Alert("月销售率不能大于100，请重新输入");
                    return false;
                }
                if (purchaseFixrateType == 2)
                {
                    if (purchaseFixrateCycle > 365 || purchaseFixrateCycle < 1)
                    {
                        Alert("动态增长率计算周期1~365天,请重新输入");
                        return false;
                    }
                }
                if (alarmStockType == 2)
                {
                    if (alarmStockDays > 365 || alarmStockDays < 1)
                    {
                        Alert("警戒库存天数1~365,请重新输入");
                        return false;
                    }
                }
                // Cycle days must exceed the sum of the max and min days: 30 with 5 and 5 passes,
                // while 10 with 5 and 5 fails since 10 ≤ 10. The upper days must be strictly above
                // the days, and the weights must sum to exactly 100, such as 50 + 30 + 20.
                if (alarmStockCycleDays <= alarmStockMaxDays + alarmStockMinDays)
                {
                    Alert("计算周期天数需大于去掉的最高天数与去掉的最低天数之和");
                    return false;
                }
                if (alarmStockDaysUpper <= alarmStockDays)
                {
                    Alert("警戒天数上限需大于警戒天数下限");
                    return false;
                }
                if (alarmStockNum7Weight + alarmStockNum14Weight + alarmStockNum30Weight != 100)
                {
                    Alert("销量权重相加需等于100%");
                    return false;
                }
            }
            else if (step == "step3")
            {
                // Step three applies the same rules to the fields without the all_ prefix. It
                // always treats an unchanged editor as a failure, because isCheckChanged is not
                // consulted in this branch.
                try
                {
                    decimal test1 = Q("[key=purchase_fixrate_value]").DecimalValue;
                    decimal test2 = Q("[key=purchase_fixrate_add_value]").DecimalValue;
                }
                catch (FormatException) { throw new AlertException("数值格式错误"); }

                if (Q(".step3").Q("[key][changed]") == null)
                {
                    return false;
                }
                int purchaseFixrateType = Q("[name=purchase_fixrate_type]:checked").AttrInt("value");
                int alarmStockType = Q("[name=alarm_stock_type]:checked").AttrInt("value");
                decimal purchaseFixrateValue = Q("[key=purchase_fixrate_value]").DecimalValue;
                int alarmStockDays = Q("[key=alarm_stock_days]").IntegerValue;
                int alarmStockDaysUpper = Q("[key=alarm_stock_days_upper]").IntegerValue;
                int purchaseFixrateCycle = Q("[key=purchase_fixrate_cycle]").IntegerValue;
                int alarmStockCycleDays = Q("[key=alarm_stock_cycle_days]").IntegerValue;
                int alarmStockMaxDays = Q("[key=alarm_stock_max_days]").IntegerValue;
                int alarmStockMinDays = Q("[key=alarm_stock_min_days]").IntegerValue;
                int alarmStockNum7Weight = Q("[key=alarm_stock_num7_weight]").IntegerValue;
                int alarmStockNum14Weight = Q("[key=alarm_stock_num14_weight]").IntegerValue;
                int alarmStockNum30Weight = Q("[key=alarm_stock_num30_weight]").IntegerValue;
                Decimal group = Convert.ToDecimal(100);
                if (purchaseFixrateType == 1 && (purchaseFixrateValue.CompareTo(group)) == 1)
                {
                    Alert("月销售率不能大于100，请重新输入");
                    return false;
                }
                if (purchaseFixrateType == 2)
                {
                    if (purchaseFixrateCycle > 365 || purchaseFixrateCycle < 1)
                    {
                        Alert("动态增长率计算周期1~365天,请重新输入");
                        return false;
                    }
                }
                if (alarmStockType == 2)
                {
                    if (alarmStockDays > 365 || alarmStockDays < 1)
                    {
                        Alert("警戒库存天数1~365,请重新输入");
                        return false;
                    }
                }
                if (alarmStockCycleDays <= alarmStockMaxDays + alarmStockMinDays)
                {
                    Alert("计算周期天数需大于去掉的最高天数与去掉的最低天数之和");
                    return false;
                }
                if (alarmStockDaysUpper <= alarmStockDays)
                {
                    Alert("警戒天数上限需大于警戒天数下限");
                    return false;
                }
                if (alarmStockNum7Weight + alarmStockNum14Weight + alarmStockNum30Weight != 100)
                {
                    Alert("销量权重相加需等于100%");
                    return false;
                }
            }
            // Any other step, such as step one, passes without checks.
            return true;
        }

        //设置数据到服务端
        private void saveSetting()
        {
            switch (step)
            {
                // Step one writes nothing; it only warns when a different type was clicked.
                case "step1":
                    //应用方法
                    if (step1Changed) 
                    {
                        Alert("为保证统计数据准确性，修改此配置请联系您的实施");
                    }
                    break;
                case "step2":
                    //保存当前设置
                    Dictionary<string, int> setCfg = new Dictionary<string, int>();
                    bool isBreak = false;
                    // A ForEach callback cannot break the loop, so after the first empty value
                    // isBreak makes the remaining callbacks return at once. Values written before
                    // that point stay written. setCfg records the keys already seen, so a key
                    // carried by several elements is handled once.
                    ForEach(element =>
                    {
                        if (isBreak)
                        {
                            return;
                        }
                        var key = element.Attr("key");
                        if (setCfg.ContainsKey(key))
                        {
                            return;
                        }
                        // Only global keys are saved here. Each one is written whether changed or
                        // not, and its changed marker is removed before its value is checked.
                        if (!key.Contains("all_"))
                        {
                            return;
                        }
                        setCfg[key] = 1;
                        element.RemoveAttr("changed");
                        object val;
                        // Type-0 controls give the value of their checked child, and boolean
                        // values are stored as 1 or 0.
                        if (element.CtrlType() == 0)
                        {
                            val = element.Q(string.Format("[name={0}]:checked", key)).Attr("value");
                        }
                        else
                        {
                            val = element.Value;
                            if (val is bool)
                            {
                                val = (bool)val ? 1 : 0;
                            }
                        }
                        if (val.ToString() == string.Empty)
                        {
                            Alert("配置值不允许为空");
                            isBreak = true;
                            return;
                        }
                        // The settings service gets the bare key, the value and the class
                        // "alarm_stock". For example, all_alarm_stock_days is stored as
                        // alarm_stock_days, which step2OnLoad maps back by prefixing again.
                        DB.Call("setting.SysSetting.set", key.Replace("all_", string.Empty), val, "alarm_stock");
                    }, "[key]");
                    if (!isBreak)
                    {
                        Alert("保存成功");
                    }
                    break;
                case "step3":
                    //判断是否处于分类/品牌选中状态
                    if (Q("#brand_alarm_list>tr:not(.header):checked") == null && Q("#class_alarm_list>tr:not(.header):checked") == null)
                    {
                        string p = (panel == "brand") ? "品牌" : "分类";
                        Alert("请选择" + p);
                        return;
                    }
                    // checkParam returns false when nothing in .step3 is marked changed or a rule
                    // fails, and then nothing is written.
                    if (!checkParam())
                    {
                        return;
                    }
                    setCfg = new Dictionary<string, int>();
                    isBreak = false;
                    ForEach(element =>
                    {
                        if (isBreak)
                        {
                            return;
                        }
                        var key = element.Attr("key");
                        if (setCfg.ContainsKey(key))
                        {
                            return;
                        }
                        // Mirror of step two: only keys without "all_" are collected. They are
                        // renamed to column names in the pars field, and any other key is stored
                        // under its own name.
                        if (key.Contains("all_"))
                        {
                            return;
                        }
                        setCfg[key] = 1;
                        object val;
                        if (element.CtrlType() == 0)
                        {
                            val = element.Q(string.Format("[name={0}]:checked", key)).Attr("value");
                        }
                        else
                        {
                            val = element.Value;
                            if (val is bool)
                            {
                                val = (bool)val ? 1 : 0;
                            }
                        }
                        if (val.ToString() == string.Empty)
                        {
                            Alert("配置值不允许为空");
                            isBreak = true;
                            return;
                        }
                        switch (key)
                        {
                            case "purchase_fixrate_type":
                                pars["sales_rate_type"] = val;
                                break;
                            case "alarm_stock_type":
                                pars["alarm_type"] = val;
                                break;
                            case "purchase_fixrate_value":
                                pars["sales_rate"] = val;
                                break;
                            case "purchase_fixrate_cycle":
                                pars["sales_rate_cycle"] = val;
                                break;
                            case "alarm_stock_days_upper":
                                pars["alarm_days_upper"] = val;
                                break;
                            case "alarm_stock_days":
                                pars["alarm_days"] = val;
                                break;
                            case "alarm_stock_cycle_days":
                                pars["cycle_days"] = val;
                                break;
                            case "alarm_stock_max_days":
                                pars["max_days"] = val;
                                break;
                            case "alarm_stock_min_days":
                                pars["min_days"] = val;
                                break;
                            case "alarm_stock_num7_weight":
                                pars["num7_weight"] = val;
                                break;
                            case "alarm_stock_num14_weight":
                                pars["num14_weight"] = val;
                                break;
                            case "alarm_stock_num30_weight":
                                pars["num30_weight"] = val;
                                break;
                            default:
                                pars[key] = val;
                                break;
                        }
                    }, "[key]");
                    if (!isBreak)
                    {
                        //保存点击调用后端updateBrandAlarmInfo传到数据库（清零计数）
                        var ids = new List<int>();
                        // Ids are taken from the current panel's list only, and each checked row
                        // receives the same values.
                        ForEach(tr =>
                        {
                            ids.Add(tr.RecId());
                        }, "#" + panel + "_alarm_list>tr:not(.header):checked");
                        string p, p2, p3;
                        if (panel == "brand")
                        {
                            DB.Call("goods.GoodsBrand.updateBrandAlarmInfo", ids, pars);
                            p = "保存成功。是否将品牌下全部单品的警戒策略更新为全局设置 (即使用品牌设置)";
                            p3 = "wms.StockSpec.refreshBrandAlarm";
                        }
                        else
                        {
                            DB.Call("goods.GoodsClass.updateClassAlarmInfo", ids, pars);
                            p = "保存成功。是否将分类下全部单品的警戒策略更新为全局设置 (即使用分类设置)";
                            p3 = "wms.StockSpec.refreshClassAlarm";
                        }
                        // After the update, the user may push the new rule down to the items under
                        // the chosen brands or classes; declining keeps only the brand or class
                        // rows updated. Both lists are then reloaded and the editor reset.
                        if (Confirm(p))
                        {
                            DB.Exec(p3, ids, pars);
                        }
                        Q("#brand_alarm_list").DbRefresh();
                        Q("#class_alarm_list").DbRefresh();
                        step3OnLoad();
                    }
                    break;
            }
        }

        //刷新警戒库存
        [Click("#btn_refresh_alarm")]
        private void OnClickRefreshAlarmStock()
        {
            if (!Confirm("确定按当前选择方式刷新警戒库存吗?"))
            {
                return;
            }
            // isRefreshDone stays false until the call returns; OnWindowClosing refuses to close the window
            // while it is false.
            isRefreshDone = false;
            string rs = "连接超时";
            try
            {
                // DB.Protect applies a 3-minute limit to the call inside the using block, and
                // disposing it ends that limit.
                using (DB.Protect(true, 3 * 60 * 1000))     //开启3分钟超时控制
                {
                    rs = (string)DB.Call("wms.StockSpec.refreshAlarmStock");
                }
            }
            finally
            {
                // finally restores the flag even if the call throws, so a failed refresh does not
                // leave the window unclosable. The exception still propagates, and the result
                // alert is skipped.
                isRefreshDone = true;
            }
            // "ok" gets the refresh-started message; any other returned text is shown as it is.
            if ("ok" == rs)
            {
                Alert("已经开始刷新请等待完成提示");
            }
            else
            {
                Alert(rs);
            }
        }

        //强制关闭阻断
        protected override bool OnWindowClosing()
        {
            // Returning false cancels the close. While the flag is false, the user sees the same
            // message that a started refresh shows.
            if (isRefreshDone)
            {
                return true;
            }
            Alert("已经开始刷新请等待完成提示");
            return false;
        }
    }
}
