/*
 * Provides a single-record alarm stock editor and its trial dialog. SpecChgAlarmStockWindow takes
 * a record id as args and fills the form from that record's stored settings. Its three actions
 * build the same field map from the form: save writes it, refresh asks the backend for safe stock
 * numbers and puts them back into the form, and trial opens AlarmStockTryWindow with the map.
 * Refresh remembers the last map it sent and skips a call whose entries all equal it.
 * AlarmStockTryWindow resolves a type of 0 through a backend lookup and binds one of three result
 * sections by type.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_query/stock_spec_change_alarm_stock.html", Title = "仓库单品修改警戒库存", Width = 900, Height = 600)]
    public class SpecChgAlarmStockWindow : BaseWindow<long>
    {
        /// <summary>
        /// Map sent by the last refresh that reached the query. A new map's entries are compared
        /// with it by key.
        /// </summary>
        private Dictionary<string, object> lastQuery = new Dictionary<string, object>();
        /// <summary>
        /// Stays true until a refresh gets past the alarm type check. While true, the comparison
        /// with lastQuery is skipped.
        /// </summary>
        private bool firstClickSave = true;
        protected override void OnLoad()
        {
            // An id of 0 or less binds nothing and leaves the form at its defaults.
            if (this.args > 0)
            {
                this.Q("#spec_info").Bind("wms.StockSpec.getAlarmAdapter", this.args);
                // A stored type of 0 checks cfg radio 0. Any other value checks cfg radio 1 and
                // the custom radio with that value; for example, 2 checks
                // [name=alarm_type][value=2].
                int alarmType = this.Q("#spec_info").GetData("alarm_type", 0);
                if (alarmType == 0)
                {
                    this.Q("[name=alarm_type_cfg][value=0]").SetValue(true, true);
                }
                else
                {
                    this.Q("[name=alarm_type_cfg][value=1]").SetValue(true, true);
                    this.Q(string.Format("[name=alarm_type][value={0}]", alarmType)).SetValue(true, true);
                }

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
                // Syncs the custom sections to the cfg radios just set. The handler reads the
                // checked radio itself.
                this.OnRadioChanged(this.Q("widget[name='sales_rate_type_cfg']"));
                this.OnRadioChanged(this.Q("widget[name='alarm_type_cfg']"));
            }
        }
        /// <summary>
        /// The name of e picks the group, and the state comes from that group's checked cfg radio.
        /// A value of 0 disables the custom container. A value of 1 enables it and checks custom
        /// value 1 when none is checked.
        /// </summary>
        [ButtonStateChanged("widget[name='sales_rate_type_cfg'],widget[name='alarm_type_cfg']")]
        void OnRadioChanged(Element e)
        {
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
        [Click("#btn_save")]
        void OnClickSave()
        {
            // With no field marked changed, the dialog closes as OK without a database call.
            // OnClickRefresh marks the safe stock inputs changed, so a refresh alone is enough to
            // make save write.
            if (!this.Exists("[field][changed]"))
            {
                this.EndDialog(IDOK);
                return;
            }

            if (!this.Validate())
            {
                return;
            }

            var inputValueMap = this.Q("#spec_info").Inputs("[field]:not([not_update]):not([not_insert])");
            // A single id goes under rec_id, where the batch window sends joined rec_ids.
            inputValueMap["rec_id"] = args;

            // Cfg 0 stores "0". Cfg 1 stores the checked custom value, and saving stops if none is
            // checked.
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
            // For example, cycle 30 with max 5 and min 5 passes (30 > 10), while cycle 10 fails.
            if (cycleDays <= maxDays + minDays)
            {
                this.Alert("计算周期天数需大于去掉的最高天数与去掉的最低天数之和");
                return;
            }
            Int32 alarmDaysLower = this.Q("#alarm_days").IntegerValue;
            Int32 alarmDaysUpper = this.Q("#alarm_days_upper").IntegerValue;
            // The upper bound must be strictly greater than the lower bound.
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
            // The three weights must total exactly 100; for example, 60 + 30 + 10.
            if (num7Weight + num14Weight + num30Weight != 100)
            {
                this.Alert("权重相加需等于100%");
                return;
            }
            inputValueMap["num7_weight"] = num7Weight;
            inputValueMap["num14_weight"] = num14Weight;
            inputValueMap["num30_weight"] = num30Weight;

            // The write happens only after every check above has passed.
            DB.Call("wms.StockSpec.updateAlarmStock", inputValueMap);
            this.EndDialog(IDOK);
        }
        /// <summary>
        /// Runs neither Validate nor the day and weight checks. It builds the map like save, adds
        /// spec_id and warehouse_id from the bound row, and stops on custom alarm type 1. Otherwise
        /// the backend row's safe_stock and safe_stock_upper replace the form values.
        /// </summary>
        [Click("#btn_refresh")]
        void OnClickRefresh()
        {
            var inputValueMap = this.Q("#spec_info").Inputs("[field]:not([not_update]):not([not_insert])");
            inputValueMap["rec_id"] = args;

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
            // These come from the bound row, with 0 passed as the fallback when nothing was bound.
            inputValueMap["spec_id"] = this.Q("#spec_info").GetData("spec_id", 0);
            inputValueMap["warehouse_id"] = this.Q("#spec_info").GetData("warehouse_id", 0);
            // The map holds the string "1" only when cfg 1 is chosen with custom radio 1, because
            // cfg 0 writes "0".
            if (inputValueMap["alarm_type"].Equals("1"))
            {
                this.Alert("选择'不刷新警戒库存',不进行操作");
                return;
            }
            int different = 0;
            // From the second refresh on, each entry is compared with lastQuery using Equals. If
            // none differ, the call is skipped, so pressing refresh twice without editing runs the
            // query once.
            if (!firstClickSave)
            {
                foreach (KeyValuePair<string, object> iterator in inputValueMap)
                {
                    if (!iterator.Value.Equals(lastQuery[iterator.Key]))
                    {
                        different = 1;
                        break;
                    }
                }
                if (different == 0)
                {
                    return;
                }
            }
            // The map is stored before the query runs, so a query that returns null still counts
            // as sent.
            lastQuery = inputValueMap;
            firstClickSave = false;

            var outputValueMap = DB.Row("wms.StockSpec.selectAlarmStock", inputValueMap);
            // With no row returned, the form values stay as they were.
            if (outputValueMap == null)
            {
                return;
            }
            this.Q("#safe_stock").SetValue(outputValueMap["safe_stock"], true);
            this.Q("#safe_stock_upper").SetValue(outputValueMap["safe_stock_upper"], true);
            // The changed attribute is what the [field][changed] test in OnClickSave looks for.
            this.Q("#safe_stock").SetAttr("changed", string.Empty, true);
            this.Q("#safe_stock_upper").SetAttr("changed", string.Empty, true);
        }
        /// <summary>
        /// Builds the same map as refresh and checks that both alarm day values lie in 1 to 365. It
        /// refuses custom type 1, then opens the trial dialog modally with the map.
        /// </summary>
        [Click("#btn_trial")]
        void OnClickTrial()
        {
            var inputValueMap = this.Q("#spec_info").Inputs("[field]:not([not_update]):not([not_insert])");
            inputValueMap["rec_id"] = args;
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

            inputValueMap["spec_id"] = this.Q("#spec_info").GetData("spec_id", 0);
            inputValueMap["warehouse_id"] = this.Q("#spec_info").GetData("warehouse_id", 0);

            // For example, 0 or 366 is refused, while 1 and 365 pass; the upper field is checked
            // the same way.
            if (inputValueMap["alarm_days"].ToInteger() < 1 || inputValueMap["alarm_days"].ToInteger() > 365)
            {
                this.Alert("警戒库存天数范围1~365天");
                return;
            }

            if (inputValueMap["alarm_days_upper"].ToInteger() < 1 || inputValueMap["alarm_days_upper"].ToInteger() > 365)
            {
                this.Alert("警戒库存天数范围1~365天");
                return;
            }

            if (inputValueMap["alarm_type"].Equals("1"))
            {
                this.Alert("请选择其他的警戒库存设置");
                return;
            }
            // The trial dialog receives this map as its args.
            this.DoModal<AlarmStockTryWindow, Dictionary<string, object>>(null, inputValueMap);
        }
    }

    /// <summary>
    /// Reads the field map from args, picks one result section by alarm type, and binds the backend
    /// trial query to that section using the whole map.
    /// </summary>
    [Window(View = "stock/stock_query/stock_alarm_try.html", Title = "试算警戒库存", Width = 1024, Height = 600)]
    class AlarmStockTryWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            try
            {
                // The value under rec_id is passed with the type to the lookup below.
                int alarmStockType = args["alarm_type"].ToInteger();
                int sourceType = args["rec_id"].ToInteger();
                // A type of 0 is replaced by the value from the backend lookup, and a null result
                // keeps 0.
                if (alarmStockType == 0) // 警戒库存自动计算方式-全局默认配置
                {
                    var resultType = DB.Call("wms.StockSpec.getAlarmType",sourceType,alarmStockType);
                    if (resultType == null)
                    {
                        alarmStockType = 0;
                    }
                    else
                    {
                        alarmStockType = resultType.ToInteger();
                    }
                }

                // A type that is still 0 alerts and returns without closing the dialog, leaving
                // nothing bound.
                if (alarmStockType == 0)
                {
                    this.Alert("警戒库存的全局配置为不刷新，所以无法使用试算功能，请修改全局配置");
                    return;
                }


                Element e;
                // Types 2 and 3 pick their sections and set show_mode on body. Every other nonzero
                // type, such as 1 or 4, falls to the weighted section.
                if (alarmStockType == 2)
                {
                    this.Q("body").SetAttr("show_mode", "sales");
                    e = this.Q("#sales");
                }
                else if (alarmStockType == 3)
                {
                    this.Q("body").SetAttr("show_mode", "hisAvgSales");
                    e = this.Q("#his_avg_sales");
                }
                else
                {
                    this.Q("body").SetAttr("show_mode", "hisWeightAvgSales");
                    e = this.Q("#his_weight_avg_sales");
                }
                // The whole args map is passed as the query parameters.
                e.Bind("wms.StockSpec.tryStockSpec", args);
                return;
            }
            catch (Exception err)
            {
                // Any exception from reading args or calling the backend is shown, and the dialog
                // then closes with IDABORT.
                this.Alert(err.Message);
                this.EndDialog(IDABORT);
            }
        }
        protected override void OnUnload()
        {
        }
    }
}
