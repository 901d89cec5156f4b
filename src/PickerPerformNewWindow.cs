/*
 * Reports picker performance in three list layouts chosen by the order type selector, and shows
 * and recalculates the stored statistics range. OnLoad sets the pick dates to yesterday, restores
 * the last chosen warehouses from the LDB config, and remembers the list's original class so
 * layout changes can restore it. Each search sets body flags from the pick type, adjusts the
 * frozen header rows, then binds one of three query methods. Warehouse changes are written back to
 * the same config key.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using System.Collections.Generic;

namespace LorreZo.Control
{
    [Window(Title = "拣货员绩效",
           View = "statistic/sta_performance/picker_performance_new.html",
            Style = Style.WS_OVERLAPPED,
            Width = 960,
            Height = 640)]
    class PickerPerformNewWindow : BaseWindow<object>
    {
        /// <summary>
        /// The list's class as loaded; the by-picker layout appends double_header to it, and the
        /// other layouts reset the class to it.
        /// </summary>
        private string pickerPerformListClassAttr=string.Empty;
        protected override void OnLoad()
        {
            var yesterdayDate = Session.Now.AddDays(-1).ToString(ModelUtils.DateFormat);
            // defval records the same date as the field's default.
            Q("#pick_from").SetValue(yesterdayDate).SetAttr("defval", yesterdayDate);
            Q("#pick_end").SetValue(yesterdayDate).SetAttr("defval", yesterdayDate);
            var warehouseIds = LDB.Cfg.Get(CfgKey.PICKER_PERFORMANCE_WAREHOUSE_IDS, string.Empty);
            // The stored value is a comma-separated id list; an empty string gives a list holding
            // one empty entry.
            var warehouseIdsArr = new List<string>(warehouseIds.Split(','));
            Q("#sel_warehouse").SetValue(warehouseIdsArr);
            pickerPerformListClassAttr=Q("#picker_perform_list").Attr("class");
            refresnTime();
            Q("#picker_perform_list").Xcall("attach", "statistic.PerformStatistic.pickPerformNew");
        }

        [Click("#refresh")]
        private void refresnTime()
        {
            // Each stored value falls back to 0 when missing and is converted with
            // FromZalnozaTimestamp before being formatted as a date.
            var startTime = ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("refresh_stock_perform_statistic_start", 0));
            Q("#start_time").SetValue(startTime.ToString(ModelUtils.DateFormat));
            var endTime = ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("refresh_stock_perform_statistic_end", 0));
            Q("#end_time").SetValue(endTime.ToString(ModelUtils.DateFormat));
            Q("#refresh_time").SetValue(DB.Cfg.Get("auto_stock_perform_statistic_day", 0));
        }

        /// <summary>
        /// 改变拣货方式时，为出现冻结而重选择非冻结列表设置绩效列表规格
        /// </summary>
        private void ChangeTableFixedDrows()
        {
            int rowType = Q("#order_type").IntegerValue;
            if (rowType != 0)//拣货方式为按拣货单时，冻结1行和调整规格
            {
                Q("#picker_perform_list").SetAttr("class", pickerPerformListClassAttr);
                Q("#picker_perform_list").SetAttr("fixedrows", 1);
            }
            else
            {//按拣货员时，冻结两行
                Q("#picker_perform_list").SetAttr("class", pickerPerformListClassAttr+" double_header");
                Q("#picker_perform_list").SetAttr("fixedrows", 2);
            }
        }

         /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search"),
         SelectChanged("#order_type")]
        private void OnClickSearch()
        {
            int rowType = Q("#order_type").IntegerValue;
            Dictionary<string, object> qps = this.ToQueryParam(".flat_bar", "[qp]");
            var dataType = Q("#pick_type").StringValue;
            // A flag is set to true when its digit is missing from the pick type. For example, a
            // pick type of 1,3 sets nogroup and nowarehouse to true and passes null for nodate and
            // noshop.
            Q("body").SetAttr("nodate", dataType.Contains("1") ? null : "true");
            Q("body").SetAttr("nogroup", dataType.Contains("2") ? null : "true");
            Q("body").SetAttr("noshop", dataType.Contains("3") ? null : "true");
            Q("body").SetAttr("nowarehouse", dataType.Contains("4") ? null : "true");
            // The class and the frozen row count are adjusted before the bind, so the table layout
            // follows the selected order type.
            ChangeTableFixedDrows();

            using (DB.Protect(true, 300000))
            {

                // 0 binds the summary, 1 binds the by-pick-order query, and any other value binds
                // the detailed query that was also attached on load.
                switch (rowType)
                {

                    case 0:
                        Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickPerformNewSummary", qps);
                        break;
                    case 1:
                        Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickPerformNewByPickOrder", qps);
                        break;
                    default:
                        Q("#picker_perform_list").DbBind("statistic.PerformStatistic.pickPerformNew", qps);
                        break;
                }
            }
        }

        /// <summary>
        /// 选择仓库改变设置
        /// </summary>
        [SelectChanged("#sel_warehouse")]
        private void OnWarehouseChanged()
        {
            var qps = this.ToQueryParam(".flat_bar", "[qp]");
            // The warehouse_id parameter, or an empty string when it is absent, is saved so the
            // next OnLoad restores this selection.
            var warehouse_ids = ExtensionMethods.GetValue(qps, "warehouse_id", string.Empty).ToString();
            LDB.Cfg.Set(CfgKey.PICKER_PERFORMANCE_WAREHOUSE_IDS, warehouse_ids);
        }

        [MouseClick("#return_old")]
        private void ReturnOld()
        {
            // Asks the window named MainWindow to open PickerPerformWindow, instead of opening it
            // from here.
            Window.FromName("MainWindow").Xcall("Open", "PickerPerformWindow");
        }

        /// <summary>
        /// 点击重算
        /// </summary>
        [Click("#btn_recount")]
        private void OnClickRecount()
        {
            var startTime = Q("#recount_start_time").StringValue;
            var endTime = Q("#recount_end_time").StringValue;
            // Only the all-zero date text is rejected; the recalculation call gets the two date
            // strings as entered.
            if (startTime == "0000-00-00" || endTime == "0000-00-00")
            {
                Alert("请选择时间",false,CommonUtils.DefaultCaption);
                return;
            }
            DB.Call("statistic.PerformStatistic.recalculationStockPerformStatistic", startTime, endTime);
            Alert("开始重算",false,CommonUtils.DefaultCaption);
        }
    }
}
