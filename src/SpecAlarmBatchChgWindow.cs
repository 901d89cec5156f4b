/*
 * Edits alarm stock settings for several records at once. The form is filled from the first id in
 * args.recIds, and on save every id is sent as one comma-joined string. OnLoad binds #spec_info,
 * turns the stored alarm_type and sales_rate_type into a pair of radio groups per setting, copies
 * the day and weight numbers, and then runs OnRadioChanged to set which custom sections are
 * enabled. In each pair, a cfg radio of 0 means the stored type is 0, and a cfg radio of 1 means
 * the type is taken from a custom group. The two buttons share the same checks and map building.
 * The refresh variant also sends warehouse and spec ids and calls a different backend procedure.
 */
using System;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_query/stock_alarm_batch_change.html", Title = "批量修改警戒库存", Width = 900, Height = 600)]
    public class SpecAlarmBatchChgWindow : BaseWindow<StockAlarmParams>
    {
        protected override void OnLoad()
        {
            // An empty id list cancels the dialog before anything is bound.
            if (args.recIds.Count <= 0)
            {
                this.Alert("请选择待修改的记录");
                this.EndDialog(IDCANCEL);
                return;
            }

            // Only the first id is loaded, and it must be positive. With 0 or less there is no
            // settings row to show, so the dialog cancels.
            if (args.recIds[0] <= 0)
            {
                this.Alert("未找到该单品的警戒库存设置信息，请在警戒库存管理界面进行修改");
                this.EndDialog(IDCANCEL);
                return;
            }
            // Binding loads one row into #spec_info. The GetData calls below read its columns,
            // with 0 passed as the fallback.
            this.Q("#spec_info").Bind("wms.StockSpec.getAlarmAdapter", args.recIds[0]);
            int alarmType = this.Q("#spec_info").GetData("alarm_type", 0);
            // A stored type of 0 checks cfg radio 0. Any other value checks cfg radio 1 and the
            // custom radio with that value; for example, 3 checks [name=alarm_type][value=3].
            if (alarmType == 0)
            {
                this.Q("[name=alarm_type_cfg][value=0]").SetValue(true, true);
            }
            else
            {
                this.Q("[name=alarm_type_cfg][value=1]").SetValue(true, true);
                this.Q(string.Format("[name=alarm_type][value={0}]", alarmType)).SetValue(true, true);
            }

            // Same mapping for the sales rate type and its custom group.
            int salesRaQ = this.Q("#spec_info").GetData("sales_rate_type", 0);
            if (salesRaQ == 0)
            {
                this.Q("[name=sales_rate_type_cfg][value=0]").SetValue(true, true);
            }
            else
            {
                this.Q("[name=sales_rate_type_cfg][value=1]").SetValue(true, true);
                this.Q(string.Format("[name=sales_rate_type][value={0}]", salesRaQ)).SetValue(true, true);
            }

            int cycleDays = this.Q("#spec_info").GetData("cycle_days", 0).ToInteger();
            this.Q("#cycle_days").SetValue(cycleDays, true);
            int maxDays = this.Q("#spec_info").GetData("max_days", 0).ToInteger();
            this.Q("#max_days").SetValue(maxDays, true);
            int minDays = this.Q("#spec_info").GetData("min_days", 0).ToInteger();
            this.Q("#min_days").SetValue(minDays, true);
            int num7Weight = this.Q("#spec_info").GetData("num7_weight", 0).ToInteger();
            this.Q("#num7_weight").SetValue(num7Weight, true);
            int num14Weight = this.Q("#spec_info").GetData("num14_weight", 0).ToInteger();
            this.Q("#num14_weight").SetValue(num14Weight, true);
            int num30Weight = this.Q("#spec_info").GetData("num30_weight", 0).ToInteger();
            this.Q("#num30_weight").SetValue(num30Weight, true);
            // Syncs both custom sections to the cfg radios just set. The handler picks its branch
            // from the name attribute of the element passed in.
            OnRadioChanged(this.Q("widget[name='sales_rate_type_cfg']"));
            OnRadioChanged(this.Q("widget[name='alarm_type_cfg']"));
        }
        /// <summary>
        /// Shared by both cfg groups. The name of e selects the group, but the state is read from
        /// that group's checked radio, not from e. A value of 0 disables the custom container. A
        /// value of 1 enables it and, when no custom radio is checked, checks the one with value 1,
        /// so a later save finds a choice.
        /// </summary>
        [ButtonStateChanged("widget[name='sales_rate_type_cfg'],widget[name='alarm_type_cfg']")]
        void OnRadioChanged(Element e)
        {
            // Q returns null when nothing matches, as the checkedRadio tests show, so a missing
            // widget makes this a no-op.
            if (null == e)
            {
                return;
            }
            string name = e.Attr("name");
            if ("sales_rate_type_cfg".Equals(name))
            {
                int type = this.Q("widget[name=sales_rate_type_cfg]:checked").AttrInt("value", 0);
                this.Q("#sales_rate_type_customer").SetAttr("deleted");
                this.Q("#sales_rate_type_customer").ChangeState(type == 0, ElementState.STATE_DISABLED, true);
                var checkedRadio = this.Q("widget[name=sales_rate_type]:checked");
                if (type == 1 && null == checkedRadio)
                {
                    this.Q("widget[name=sales_rate_type][value=1]").SetValue(true, true);
                }
            }
            else
            {
                int type = this.Q("widget[name=alarm_type_cfg]:checked").AttrInt("value", 0);
                this.Q("#alarm_type_customer").SetAttr("deleted");
                this.Q("#alarm_type_customer").ChangeState(type == 0, ElementState.STATE_DISABLED, true);
                var checkedRadio = this.Q("widget[name=alarm_type]:checked");
                if (type == 1 && null == checkedRadio)
                {
                    this.Q("widget[name=alarm_type][value=1]").SetValue(true, true);
                }
            }
        }
        /// <summary>
        /// Validates the form, builds the field map, enforces the day and weight rules, calls the
        /// batch update and closes with IDOK. Any failed check alerts and returns, leaving the
        /// dialog open with nothing written.
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!this.Validate())
            {
                return;
            }
            // Collects every [field] input in #spec_info except those marked not_update or
            // not_insert. The keys set below overwrite inputs of the same name.
            var inputValueMap = this.Q("#spec_info").Inputs("[field]:not([not_update]):not([not_insert])");
            // For example, ids 5, 8 and 13 become "5,8,13".
            inputValueMap["rec_ids"] = string.Join(",", args.recIds);
            string salesRateCfg = this.Q("[name=sales_rate_type_cfg]:checked").Attr("value");
            // Cfg 0 stores type "0". Cfg 1 stores the checked custom value, and saving stops if no
            // custom radio is checked.
            if ("0".Equals(salesRateCfg))
            {
                inputValueMap["sales_rate_type"] = "0";
            }
            else
            {
                var salesRateRadio = this.Q("[name=sales_rate_type]:checked");
                if (null == salesRateRadio)
                {
                    this.Alert("销售增长率设置-自定义配置：未选择配置！");
                    return;
                }
                inputValueMap["sales_rate_type"] = salesRateRadio.Attr("value");
            }
            string alarmTypeCfg = this.Q("[name=alarm_type_cfg]:checked").Attr("value");
            if ("0".Equals(alarmTypeCfg))
            {
                inputValueMap["alarm_type"] = "0";
            }
            else
            {
                var alarmRadio = this.Q("[name=alarm_type]:checked");
                if (null == alarmRadio)
                {
                    this.Alert("警戒库存设置-自定义配置：未选择配置！");
                    return;
                }
                inputValueMap["alarm_type"] = alarmRadio.Attr("value");
            }

            Int32 cycleDays = this.Q("#cycle_days").IntegerValue;
            Int32 maxDays = this.Q("#max_days").IntegerValue;
            Int32 minDays = this.Q("#min_days").IntegerValue;
            Int32 alarmDaysLower = this.Q("#alarm_days").IntegerValue;
            Int32 alarmDaysUpper = this.Q("#alarm_days_upper").IntegerValue;

            // The cycle must exceed max plus min days. For example, cycle 30 with max 5 and min 5
            // passes (30 > 10), while cycle 10 with the same values fails.
            if (cycleDays <= maxDays + minDays)
            {
                this.Alert("计算周期天数需大于去掉的最高天数与去掉的最低天数之和");
                return;
            }
            // The upper bound must be strictly greater, so a lower of 10 and an upper of 10 is
            // rejected.
            if (alarmDaysUpper <= alarmDaysLower)
            {
                this.Alert("警戒天数上限需大于警戒天数下限");
                return;
            }
            // These integer values replace whatever the inputs map held for the same keys.
            inputValueMap["cycle_days"] = this.Q("#cycle_days").IntegerValue;
            inputValueMap["max_days"] = this.Q("#max_days").IntegerValue;
            inputValueMap["min_days"] = this.Q("#min_days").IntegerValue;

            Int32 num7Weight = this.Q("#num7_weight").IntegerValue;
            Int32 num14Weight = this.Q("#num14_weight").IntegerValue;
            Int32 num30Weight = this.Q("#num30_weight").IntegerValue;
            // The three weights must total exactly 100. For example, 50 + 30 + 20 passes, and 50 +
            // 30 + 30 is refused.
            if (num7Weight + num14Weight + num30Weight != 100)
            {
                this.Alert("权重相加需等于100%");
                return;
            }
            inputValueMap["num7_weight"] = num7Weight;
            inputValueMap["num14_weight"] = num14Weight;
            inputValueMap["num30_weight"] = num30Weight;

            // The alert is shown after the call returns, and then the dialog closes.
            DB.Call("wms.StockSpec.batchUpdateAlarmStock", inputValueMap);
            this.Alert("刷新完成");
            this.EndDialog(IDOK);
        }
        /// <summary>
        /// Runs the same checks and map building as OnClickSave, adds joined warehouse and spec
        /// ids, and calls the procedure that updates and refreshes. Its alert tells the user to
        /// wait for a completion notice.
        /// </summary>
        [Click("#btn_refresh_alarm")]
        void OnClickSaveAndRefresh()
        {
            if (!this.Validate())
            {
                return;
            }
            var inputValueMap = this.Q("#spec_info").Inputs("[field]:not([not_update]):not([not_insert])");
            inputValueMap["rec_ids"] = string.Join(",", args.recIds);
            // Joined the same way as the record ids, so args must carry all three lists.
            inputValueMap["warehouse_ids"] = string.Join(",", args.warehouseIds);
            inputValueMap["spec_ids"] = string.Join(",", args.specIds);
            string salesRateCfg = this.Q("[name=sales_rate_type_cfg]:checked").Attr("value");
            if ("0".Equals(salesRateCfg))
            {
                inputValueMap["sales_rate_type"] = "0";
            }
            else
            {
                var salesRateRadio = this.Q("[name=sales_rate_type]:checked");
                if (null == salesRateRadio)
                {
                    this.Alert("销售增长率设置-自定义配置：未选择配置！");
                    return;
                }
                inputValueMap["sales_rate_type"] = salesRateRadio.Attr("value");
            }
            string alarmTypeCfg = this.Q("[name=alarm_type_cfg]:checked").Attr("value");
            if ("0".Equals(alarmTypeCfg))
            {
                inputValueMap["alarm_type"] = "0";
            }
            else
            {
                var alarmRadio = this.Q("[name=alarm_type]:checked");
                if (null == alarmRadio)
                {
                    this.Alert("警戒库存设置-自定义配置：未选择配置！");
                    return;
                }
                inputValueMap["alarm_type"] = alarmRadio.Attr("value");
            }

            Int32 cycleDays = this.Q("#cycle_days").IntegerValue;
            Int32 maxDays = this.Q("#max_days").IntegerValue;
            Int32 minDays = this.Q("#min_days").IntegerValue;
            Int32 alarmDaysLower = this.Q("#alarm_days").IntegerValue;
            Int32 alarmDaysUpper = this.Q("#alarm_days_upper").IntegerValue;

            if (cycleDays <= maxDays + minDays)
            {
                this.Alert("计算周期天数需大于去掉的最高天数与去掉的最低天数之和");
                return;
            }
            if (alarmDaysUpper <= alarmDaysLower)
            {
                this.Alert("警戒天数上限需大于警戒天数下限");
                return;
            }
            inputValueMap["cycle_days"] = this.Q("#cycle_days").IntegerValue;
            inputValueMap["max_days"] = this.Q("#max_days").IntegerValue;
            inputValueMap["min_days"] = this.Q("#min_days").IntegerValue;

            Int32 num7Weight = this.Q("#num7_weight").IntegerValue;
            Int32 num14Weight = this.Q("#num14_weight").IntegerValue;
            Int32 num30Weight = this.Q("#num30_weight").IntegerValue;
            if (num7Weight + num14Weight + num30Weight != 100)
            {
                this.Alert("权重相加需等于100%");
                return;
            }
            inputValueMap["num7_weight"] = num7Weight;
            inputValueMap["num14_weight"] = num14Weight;
            inputValueMap["num30_weight"] = num30Weight;

            // A failed check above returns before this call, so nothing is written.
            DB.Call("wms.StockSpec.batchUpdateAlarmStockAndRefresh", inputValueMap);
            this.Alert("已经开始刷新，请等待完成提示");
            this.EndDialog(IDOK);
        }
    }
}
