/*
 * Sets alarm stock parameters for all specs under one or more brands or categories. The caller
 * fills AlarmBrandSettingParams with the target ids, a flag choosing brand or category, and the
 * current values. OnLoad copies these into the form and syncs the enabled state of both custom
 * groups. Saving validates the form and builds one dictionary of settings. Depending on the user's
 * answer, it either only stores the settings or also refreshes the stock alarms of every spec
 * under the targets.
 */
using Htmlayout;
using LorreZo.Model;
using System.Collections.Generic;
using System;
using CommonUtil;
namespace LorreZo.Control {
    /// <summary>
    /// Carries the current settings into the dialog. A flag of 1 saves through the brand
    /// procedures, and any other value saves through the category procedures.
    /// </summary>
    internal class AlarmBrandSettingParams {
        public string name = string.Empty;
        public List<int> ids;
        public int alarmType = 0;
        public int alarmDays = 10;
        public int alarmDaysUpper = 10;
        public int salesRateType = 0;
        public decimal salesRate = 1.0M;
        public int salesRateCycle = 30;
        public int cycleDays = 30;
        public int maxDays = 0;
        public int minDays = 0;
        public int num7Weight = 50;
        public int num14Weight = 30;
        public int num30Weight = 20;
        public int flag = 0; //品牌调用为1, 分类调用为2
    }
    //目标品牌下的单品统一
    [Window(View = "setting/stock/brand_alarm.html", Title = "设置品牌下警戒库存", Width = 600, Height = 420, Style = Style.WS_POPUPWINDOW | Style.WS_BORDER)]
    class AlarmBrandSettingWindow : BaseWindow<AlarmBrandSettingParams> {
        protected override void OnLoad() {
            // With flag 0 the heading and name labels keep whatever the page defines.
            if(args.flag > 0) {
                Q("#span_info").SetValue(args.flag == 1 ? "当前品牌：" : "当前分类：");
                Q("#span_brand").SetValue(args.name);
            }
            // A type of 0 selects the default option. Any other value turns on the custom option
            // and checks the radio whose value equals the stored type.
            if(args.salesRateType == 0) Q("[name=sales_rate_type_cfg][value=0]").SetValue(true);
            else {
                Q("[name=sales_rate_type_cfg][value=1]").SetValue(true);
                Q(string.Format("[name=sales_rate_type][value={0}]", args.salesRateType)).SetValue(true);
            }
            Q("[field=sales_rate_cycle]").SetValue(args.salesRateCycle);
            Q("[field=sales_rate]").SetValue(args.salesRate);
            if(args.alarmType == 0) Q("[name=alarm_type_cfg][value=0]").SetValue(true);
            else {
                Q("[name=alarm_type_cfg][value=1]").SetValue(true);
                Q(string.Format("[name=alarm_type][value={0}]", args.alarmType)).SetValue(true);
            }
            Q("[field=alarm_days]").SetValue(args.alarmDays);
            Q("[field=alarm_days_upper]").SetValue(args.alarmDaysUpper);
            Q("#cycle_days").SetValue(args.cycleDays);
            Q("#max_days").SetValue(args.maxDays);
            Q("#min_days").SetValue(args.minDays);
            Q("#num7_weight").SetValue(args.num7Weight);
            Q("#num14_weight").SetValue(args.num14Weight);
            Q("#num30_weight").SetValue(args.num30Weight);
            // Runs the radio handler once for each group so that the custom sections start enabled
            // or disabled to match the loaded values.
            OnRadioChanged(Q("widget[name='sales_rate_type_cfg']"));
            OnRadioChanged(Q("widget[name='alarm_type_cfg']"));
        }

        //配置激活/不可用改变
        [ButtonStateChanged("widget[name='sales_rate_type_cfg'],widget[name='alarm_type_cfg']")]
        void OnRadioChanged(Element e) {
            if(null == e) return;
            string name = e.Attr("name");
            if("sales_rate_type_cfg".Equals(name)) {
                int enable = Q("widget[name=sales_rate_type_cfg]:checked").AttrInt("value");
                // The custom section is disabled when the default (value 0) is chosen. When custom
                // is chosen and none of its options is checked, the option with value 1 is
                // checked.
                Q("#sales_rate_type_customer").SetAttr("deleted", null);
                Q("#sales_rate_type_customer").ChangeState(enable == 0, ElementState.STATE_DISABLED);
                Element choice = Q("widget[name=sales_rate_type]:checked");
                if(enable == 1 && null == choice) Q("widget[name=sales_rate_type][value=1]").SetValue(true);
            } else {
                int enable = Q("widget[name=alarm_type_cfg]:checked").AttrInt("value");
                Q("#alarm_type_customer").SetAttr("deleted", null);
                Q("#alarm_type_customer").ChangeState(enable == 0, ElementState.STATE_DISABLED);
                Element choice = Q("widget[name=alarm_type]:checked");
                if(enable == 1 && null == choice) Q("widget[name=alarm_type][value=1]").SetValue(true);
            }
        }
        
        [Click("#btn_save")]
        void OnClickSave() {
            if(!Validate()) {
                return;
            }
            // With a single target and no element marked changed, the dialog closes with 1 without
            // writing anything.
            if(args.ids.Count == 1 && null == Q("edit[changed]") && null == Q("[name][changed]")) {
                EndDialog(1);
                return;
            }
            try {
                // The sales rate is read only to turn a format error into an alert before any data
                // is collected.
                decimal val = Q("#brand_info").Field("sales_rate").DecimalValue;
            } catch(FormatException) {
                throw new AlertException("数值格式错误");
            }
            Dictionary<string, object> data = Q("#brand_info").Fields(false,"sales_rate", "sales_rate_cycle", "alarm_days", "alarm_days_upper");
            string alarmRate = Q("[name=sales_rate_type_cfg]:checked").Attr("value");
            // Each type is saved as 0 when the default is chosen; otherwise it is saved as the
            // value of the checked custom option.
            if("0".Equals(alarmRate)) data["sales_rate_type"] = "0";
            else {
                Element choice = Q("[name=sales_rate_type]:checked");
                if(null == choice) {
                    Alert("销售增长率设置-自定义配置：未选择配置！");
                    return;
                }
                data["sales_rate_type"] = choice.Attr("value");
            }
            string alarmType = Q("[name=alarm_type_cfg]:checked").Attr("value");
            if("0".Equals(alarmType)) data["alarm_type"] = "0";
            else {
                Element choice = Q("[name=alarm_type]:checked");
                if(null == choice) {
                    Alert("警戒库存设置-自定义配置：未选择配置！");
                    return;
                }
                data["alarm_type"] = choice.Attr("value");
            }
            int cycleDays = Q("#cycle_days").IntegerValue;
            int maxDays = Q("#max_days").IntegerValue;
            int minDays = Q("#min_days").IntegerValue;
            // The calculation period must exceed the days dropped from both ends. For example, 30
            // with 5 and 5 passes, while 10 with 5 and 5 fails.
            if(cycleDays <= maxDays + minDays) {
                Alert("计算周期天数需大于去掉的最高天数与去掉的最低天数之和");
                return;
            }
            // The upper alarm days must be strictly greater than the lower, so 10 and 10 is
            // refused.
            if(data["alarm_days_upper"].ToInteger() <= data["alarm_days"].ToInteger()) {
                Alert("警戒天数上限需大于警戒天数下限");
                return;
            }
            data["cycle_days"] = cycleDays;
            data["max_days"] = maxDays;
            data["min_days"] = minDays;
            int weight7 = Q("#num7_weight").IntegerValue;
            int weight14 = Q("#num14_weight").IntegerValue;
            int weight30 = Q("#num30_weight").IntegerValue;
            // The three weights must add up to exactly 100, as the defaults 50, 30 and 20 do.
            if(weight7 + weight14 + weight30 != 100) {
                Alert("权重相加需等于100%");
                return;
            }
            data["num7_weight"] = weight7;
            data["num14_weight"] = weight14;
            data["num30_weight"] = weight30;
            string tipStr, settingName, refreshName;
            if(args.flag == 1) {
                tipStr = "是否刷新品牌下的所有单品?";
                settingName = "goods.GoodsBrand.updateBrandAlarmInfo";
                refreshName = "wms.StockSpec.updateAndRefreshBrandAlarm";
            } else {
                tipStr = "是否刷新分类下的所有单品?";
                settingName = "goods.GoodsClass.updateClassAlarmInfo";
                refreshName = "wms.StockSpec.updateAndRefreshClassAlarm";
            }
            // Answering yes runs the refresh procedure for every spec under the targets, and
            // answering no only stores the settings. Both receive the same ids and data.
            if(Confirm(tipStr)) {
                DB.Exec(refreshName, args.ids, data);
            } else {
                DB.Exec(settingName, args.ids, data);
            }
            EndDialog(1);
        }
    }
}
