/*
 * Lists alarm stock settings per warehouse and spec (type 1) or per shop and spec (type 2), lets
 * the user edit them inline, and saves them or opens a batch change. The mode is persisted under
 * the local config key stock_alarm_summary_type. Mode 2 is only offered while the
 * purchase_auto_alarmstock_by_shop setting is on. Each search clears the list, appends the header
 * row template for the mode and page-binds the matching query. Saving walks the changed rows,
 * validates each one and calls the update procedure per row, and StockAlarmParams carries the
 * current selection to the batch window.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
namespace LorreZo.Control
{
    /// <summary>
    /// Selection handed to SpecAlarmBatchChgWindow: the record ids of the selected rows, plus spec
    /// and warehouse ids added pairwise from each checked row, so the last two lists stay parallel.
    /// </summary>
    public class StockAlarmParams
    {
        public List<int> recIds;
        public List<int> specIds = new List<int>();
        public List<int> warehouseIds = new List<int>();
    }
    [WindowAttribute(Title = "警戒库存管理", Width = 900, Height = 600, View = "stock/stock_query/stock_alarm.html", Style = Style.WS_THICKFRAME)]
    public class StockAlarmWindow : BaseWindow<object>
    {
        /// <summary>
        /// Summary mode: 1 by warehouse plus spec, 2 by shop plus spec; the search and label code
        /// treats any other value like 1.
        /// </summary>
        int type = 1;
        ErrorListWindow errorWin;
        [Bind("#stock_alarm_list")]
        Element alarmList;
        /// <summary>
        /// Header row templates for the two modes, taken from the page at load and appended to the
        /// list on each search.
        /// </summary>
        Element byShop, byWarehouse;
        bool alarmStockByShop;


        protected override void OnLoad()
        {
            // The last chosen mode is read back from local config, and shop mode falls back to
            // warehouse mode when the shop setting is off, so a stored 2 with the setting false
            // becomes 1; any other stored value is kept.
            type = LDB.Cfg.Get("stock_alarm_summary_type", 1);

            alarmStockByShop = LorreZo.Model.DB.Cfg.Get("purchase_auto_alarmstock_by_shop", false);

            if (!alarmStockByShop)
            {
                Q("#opt_query_mode option[mode=2]").SetStyleAttr("display", "none");
            }
            type = type == 2 ? (alarmStockByShop ? 2 : 1) : type;
            alarmList.Xcall("attach", type == 1 ? "wms.StockSpec.queryAlarm" : "wms.StockSpec.queryAlarmByShop");
            byShop = Q("#stock_alarm_temp_tr > tr[mode='by_shop']");
            byWarehouse = Q("#stock_alarm_temp_tr > tr[mode='by_warehouse']");
            // The label and the shop filter must match the mode before the first search runs.
            changeType();
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            // Closes the error list dialog if one is set.
            if (errorWin != null)
            {
                errorWin.EndDialog();
            };
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> queryParams = this.ToQueryParam();

            // Option 0 of the goods label filter stands for no label (caption 无); the hidden
            // temp_goods_label value decides whether that option counts as checked.
            Element tradeLabelEle = Q("[qp='goods_label'] option[value='0']");
            Element ole = Q("[qp='goods_label'] > caption");

            if (ole != null)
            {
                int len = ole.GetValue().ToString().Length;
                // Value 1 checks option 0 and shows 无 when the caption is empty; otherwise option
                // 0 is unchecked and 无, is stripped from the caption text.
                if (Q("[qp='temp_goods_label']").GetValue().ToInteger() == 1)
                {
                    Q("[qp='goods_label'] option[value='0']").SetState(ElementState.STATE_CHECKED);
                    if (len == 0)
                    {
                        ole.SetText("无");
                    }
                }
                else
                {
                    Q("[qp='goods_label'] option[value='0']").SetState(0, ElementState.STATE_CHECKED);
                    if (len > 0)
                    {
                        ole.SetText(ole.GetText().ToString().Replace("无,", ""));
                    }
                }
            }
            // A checked option 0 adds the flag contain_no_goods_label to the query.
            if (tradeLabelEle != null && tradeLabelEle.GetState(ElementState.STATE_CHECKED))
            {
                queryParams["contain_no_goods_label"] = true;
            }

            // The bind runs in a 10 ms timeout under DB.Protect with a 180000 ms argument;
            // queryParams is already built, so form edits made in between do not change this
            // search.
            Window.SetTimeout(() =>
            {
                using (DB.Protect(true, 180000))
                {
                    // Clearing first drops the previous header row; then the mode's row template
                    // is set and its header row appended before binding, and unknown modes use the
                    // warehouse layout.
                    alarmList.Clear();
                    switch (type)
                    {
                        case 1:
                            alarmList.SetAttr("row_template", "#stock_alarm_temp_mode > tr[mode='by_warehouse']");
                            alarmList.Append(byWarehouse);
                            alarmList.DbPageBind("wms.StockSpec.queryAlarm", queryParams);
                            break;
                        case 2:
                            alarmList.SetAttr("row_template", "#stock_alarm_temp_mode > tr[mode='by_shop']");
                            alarmList.Append(byShop);
                            alarmList.DbPageBind("wms.StockSpec.queryAlarmByShop", queryParams);
                            break;
                        default:
                            alarmList.SetAttr("row_template", "#stock_alarm_temp_mode > tr[mode='by_warehouse']");
                            alarmList.Append(byWarehouse);
                            alarmList.DbPageBind("wms.StockSpec.queryAlarm", queryParams);
                            break;
                    }
                }
            }, 10, false);
        }

        [MouseClick("#opt_query_mode > option")]
        private void OnClickQueryMode(Element e)
        {
            // The new mode is saved to local config, where OnLoad and OnBatchChange read it back.
            type = e.AttrInt("mode");
            LDB.Cfg["stock_alarm_summary_type"] = type;
            changeType();
            OnClickSearch();
        }

        /// <summary>
        /// Mode 2 shows the shop filter by removing its deleted attribute; mode 1 and any other
        /// value set that attribute.
        /// </summary>
        private void changeType()
        {
            switch (type)
            {
                case 1:
                default:
                    Q("#btn_query_type").SetText("按仓库+单品汇总");
                    Q("#shop_list").SetAttr("deleted", string.Empty);
                    break;
                case 2:
                    Q("#btn_query_type").SetText("按店铺+单品汇总");
                    Q("#shop_list").RemoveAttr("deleted");
                    break;
            }
        }


        [SelectChanged("[qp=goods_label]")]
        private void changeTradeLable(Element e)
        {
            // Mirrors whether option 0 (no label) is checked into the hidden field as 1 or 0,
            // which OnClickSearch reads back.
            Element tradeLabelEle = Q("[qp='goods_label'] option[value='0']");
            if (tradeLabelEle != null && tradeLabelEle.GetState(ElementState.STATE_CHECKED))
            {
                Q("#temp_goods_label").SetValue("1");
            }
            else
            {
                Q("#temp_goods_label").SetValue("0");
            }
        }

        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            // Imports a column of spec numbers through a modal dialog; on OK, the list is bound
            // with only the warehouse filter and that list, ignoring the other search fields.
            ExcelColumnImportParams columnImportParams = new ExcelColumnImportParams();
            columnImportParams.Title = "导入商家编码";
            columnImportParams.ColumnName = "商家编码";
            columnImportParams.MaxCharCount = 39;
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, columnImportParams) == IDOK)
            {
                Dictionary<string, object> param = new Dictionary<string, object>
                {
                    { "warehouse_id",Q("#warehouse_list").IntegerValue},
                    { "no_list" ,columnImportParams.ColumnData}
                };

                using (DB.Protect(true, 180000))
                {
                    if (type == 2)
                    {
                        alarmList.DbPageBind("wms.StockSpec.queryAlarmByShop", param);
                    }
                    else
                    {
                        alarmList.DbPageBind("wms.StockSpec.queryAlarm", param);
                    }

                }
            }

        }

        [SelectChanged("#stock_alarm_list [field='alarm_type']")]
        private void onAlarmTypeSelectChanged(Element e)
        {
            Element tr = Q("#stock_alarm_list > tr:checked");
            // The handler's element is the select inside a cell, so Parent.Parent is its row; with
            // no element, the checked row is used.
            e = null == e ? tr : e.Parent.Parent;
            int val = e.Field("alarm_type").IntegerValue;
            bool enable = false;
            // Alarm type 3 makes the cycle, max and min day fields editable, and type 4 the three
            // weight fields; any other type leaves all six read-only and disabled, so type 3
            // enables the days and disables the weights.
            enable = val == 3;
            e.Field("cycle_days").SetAttr("class", enable ? null : "readonly").ChangeState(!enable, ElementState.STATE_DISABLED);
            e.Field("max_days").SetAttr("class", enable ? null : "readonly").ChangeState(!enable, ElementState.STATE_DISABLED);
            e.Field("min_days").SetAttr("class", enable ? null : "readonly").ChangeState(!enable, ElementState.STATE_DISABLED);

            enable = val == 4;
            e.Field("num7_weight").SetAttr("class", enable ? null : "readonly").ChangeState(!enable, ElementState.STATE_DISABLED);
            e.Field("num14_weight").SetAttr("class", enable ? null : "readonly").ChangeState(!enable, ElementState.STATE_DISABLED);
            e.Field("num30_weight").SetAttr("class", enable ? null : "readonly").ChangeState(!enable, ElementState.STATE_DISABLED);
        }

        [Click("#btn_save")]
        private void OnClickSaveProviderGoods()
        {
            // Only rows marked changed are validated and saved.
            if (!Validate("#stock_alarm_list > tr[changed]"))
            {
                return;
            }
            // flag starts true and is only read; changed turns true once any row saves.
            bool changed = false, flag = true;
            ForEach(element =>
            {
                try
                {
                    if (!flag)
                    {
                        return;
                    }
                    Dictionary<string, object> inputs = element.Inputs("[field]:not([not_update]):not([not_insert])");
                    int cycleDays = element.Field("cycle_days").IntegerValue;
                    int maxDays = element.Field("max_days").IntegerValue;
                    int minDays = element.Field("min_days").IntegerValue;
                    // Each row must have alarm_days below alarm_days_upper, cycle_days above
                    // max_days plus min_days (30 against 5 and 5 passes, 10 against 5 and 5
                    // fails), and weights summing to exactly 100 (50, 30, 20). These checks run
                    // whatever the alarm type. A failing row gets an alert and keeps its changed
                    // mark, and the loop goes on with the next row.
                    if (element.Field("alarm_days").IntegerValue >= element.Field("alarm_days_upper").IntegerValue)
                    {
                        Alert("警戒天数上限需大于警戒天数下限");
                        return;
                    }
                    if (cycleDays <= maxDays + minDays)
                    {
                        string specNo = element.Field("spec_no").StringValue;
                        string goodsNo = element.Field("goods_no").StringValue;
                        Alert("商家编码：" + specNo + ",货品编码：" + goodsNo + ", 计算周期天数需大于去掉的最高天数与去掉的最低天数之和");
                        return;
                    }
                    int num7WeightVal = element.Field("num7_weight").IntegerValue;
                    int num14WeightVal = element.Field("num14_weight").IntegerValue;
                    int num30WeightVal = element.Field("num30_weight").IntegerValue;
                    if (num7WeightVal + num14WeightVal + num30WeightVal != 100)
                    {
                        string specNo = element.Field("spec_no").StringValue;
                        string goodsNo = element.Field("goods_no").StringValue;
                        Alert("商家编码：" + specNo + ",货品编码：" + goodsNo + ", 权重相加需等于100%");
                        return;
                    }
                    // The row's record id is added so the update targets that row; after a
                    // successful call, the edit marks go and the row's widgets and buttons are
                    // disabled again.
                    int recId = element.RecId();
                    inputs["rec_id"] = recId;
                    DB.Call("wms.StockSpec.updateAlarmStock", inputs);
                    element.RemoveAttr("changed").RemoveAttr("edit").ForEach(o => o.SetState(ElementState.STATE_DISABLED, 0), "td > widget,td button");
                }
                catch (Exception e)
                {
                    // A failing row is selected alone and scrolled into view, then the exception
                    // is rethrown, which stops the remaining rows and skips the alert and refresh
                    // below.
                    alarmList.UnselectAll();
                    element.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
                    changed = false;
                    throw e;
                }
                changed = true;
            }, "#stock_alarm_list > tr[changed]");
            if (changed)
            {
                Alert("保存成功");
            }
            // The list is refreshed whether or not any row saved.
            alarmList.DbRefresh();
        }

        [Command("#mnu_batch_chg")]
        [DblClickTR("#stock_alarm_list")]
        private void OnBatchChange()
        {
            // The mode is read from local config, which OnClickQueryMode keeps equal to the chosen
            // mode; batch change does nothing in shop mode.
            int type = LDB.Cfg.Get("stock_alarm_summary_type", 1);
            if (type == 2)
            {
                return;
            }
            StockAlarmParams stockParams = new StockAlarmParams();
            // recIds comes from the selected rows, while spec and warehouse ids come from checked
            // non-header rows; only recIds is checked for emptiness.
            List<int> recIds = alarmList.SelectedRowsId(false);
            stockParams.recIds = recIds;
            Q("#stock_alarm_list").ForEach(element =>
            {
                stockParams.specIds.Add(element.GetData("spec_id", 0).ToInteger());
                stockParams.warehouseIds.Add(element.GetData("warehouse_id", 0).ToInteger());
            }, "tr:not(.header):checked");

            if (recIds.Count == 0)
            {
                Alert("请选择要批量修改的记录");
                return;
            }

            // The list reloads only when the batch window returns OK.
            if (DoModal<SpecAlarmBatchChgWindow, StockAlarmParams>(null, stockParams) == IDOK)
            {
                alarmList.DbRefresh();
            }
        }
    }
}
