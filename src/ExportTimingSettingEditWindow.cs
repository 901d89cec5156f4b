/*
 * Edits a timed export strategy in a dialog driven by ExportStrategyParams. The statistic page
 * decides which optional blocks are shown, which options the statistic type and dimension popups
 * get, and which warehouse list is bound. The export cycle decides whether export_time is hidden
 * or offers weekday or day-of-month options. When editing, the page's controls are built before
 * the saved record is bound, so its values have options to land on, and the page is then locked.
 * Saving is allowed only for the strategy's creator, and shop and warehouse ids are sent apart
 * from the form fields.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;
using System.Collections.Generic;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/export_timing_edit.html", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Title = "导出策略编辑", Width = 500, Height = 400)]
    internal class ExportTimingSettingEditWindow : BaseWindow<ExportStrategyParams>
    {
        /// <summary>
        /// Labels for the weekly export_time options; index 0 becomes option value 1.
        /// </summary>
        private string[] weeks = { "周一", "周二", "周三", "周四", "周五", "周六", "周日" };
        private string[] dimensionNames;
        private string[] typeName;
        /// <summary>
        /// Creator of the loaded strategy, taken from operator_id; onSave compares it with the
        /// session user.
        /// </summary>
        private int userId;

        public ExportTimingSettingEditWindow() { }

        protected override void OnLoad()
        {
            SetTitle(args.title);
            if (args.isEdit)
            {
                // Builds the page-specific popups first, because the Bind below can only select
                // option values that already exist.
                createConditons(args.page);
              
                var row = DB.Row("setting.strategy.ExportTiming.getDetail", args.recId);
                userId = row["operator_id"].ToInteger();
                var page=row["statistic_page"].ToInteger();
                // Rebinds the warehouse list according to the record's own statistic_page: page 6
                // lists virtual warehouses and every other page lists the ordinary ones.
                if (page == 6)
                {
                    Q("#warehouse_ids").DbBindSelect("setting.strategy.VirtualWarehouse.mineAll");
                }
                else
                {
                    Q("#warehouse_ids").DbBindSelect("setting.Warehouse.mine");
                }
                var exportCycle = row["export_cycle"].ToInteger();
                // Builds export_time options for the saved cycle without picking a default, so the
                // Bind that follows sets the stored value.
                createExportTimeCondition(exportCycle, false);
                Q("#export_strategy_info").Bind(row);
                // These widgets are addressed by their qp attribute and are filled explicitly from
                // the row.
                Q("widget[qp='shop_ids']").SetValue(row["shop_ids"]);
                Q("widget[qp='warehouse_ids']").SetValue(row["warehouse_ids"]);
                // The page is locked while editing because the conditions were built for it.
                Q("widget[field='statistic_page']").SetState(ElementState.STATE_DISABLED);
            }
            else
            {
                createConditons();
            }
        }

        [SelectChanged("[field=statistic_page]")]
        void OnSelectedChanged(Element element)
        {
            var type = element.IntegerValue;
            // Rebuilding also resets the export cycle to 1 and clears any chosen type, dimension
            // and warehouse.
            createConditons(type); 
        }

        [SelectChanged("[field=export_cycle]")]
        void OnExportCycleSelectedChanged(Element element)
        {
            var exportCycle = element.IntegerValue;
            // Rebuilds the export_time options for the new cycle and selects value 1.
            createExportTimeCondition(exportCycle);
        }

        [Click(Selector = "#btn_save")]
        void onSave()
        {
            // Read before validation because it decides below whether export_time is forced to 0.
            var exportCycle = Q("[field='export_cycle']").IntegerValue;
            if (!Validate("#export_strategy_info")) return;
            if (args.isEdit && userId != Session.UID())
            {
                Alert("当前账号非此策略的创建者,不能修改");
                return;
            }
            Dictionary<string, object> formData = Q("#export_strategy_info").Inputs("[field]:not([not_update]):not([not_insert])");
            var shopIdsValue = Q("[qp=shop_ids]").GetValue();
            var warehouseIdsValue = Q("[qp=warehouse_ids]").GetValue();
            if (exportCycle == 0)
            {
                // With cycle 0 the export_time field is hidden, so its value is replaced by 0
                // rather than whatever it last held.
                formData["export_time"] = 0;
            }
            if (args.isEdit)
            {
                // Dictionary.Add throws ArgumentException if formData already holds a rec_id key.
                formData.Add("rec_id", args.recId);
                DB.Call("setting.strategy.ExportTiming.updateInfo", shopIdsValue, warehouseIdsValue, formData);
            }
            else
            {
                DB.Call("setting.strategy.ExportTiming.create", shopIdsValue, warehouseIdsValue, formData);
            }
            // The list window compares this result of 1 with IDOK before it reloads.
            EndDialog(1);
        }

        /// <summary>
        /// Resets and rebuilds the page-dependent controls; the default of 1 is used for a new
        /// strategy. Every call first restores the export cycle to 1 with export_time 1, empties
        /// both popups and sets warehouse_ids to 0. A page value not in the switch gets only these
        /// resets and keeps the visibility from the previous page.
        /// </summary>
        private void createConditons(int statisticPage=1)
        {
            createExportTimeCondition();
            var dimensionValue = Q("widget[field='statistic_dimension'] > popup");
            var typeValue = Q("widget[field='statistic_type'] > popup");
            dimensionValue.Clear();
            typeValue.Clear();
            Q("#warehouse_ids").SetValue(0);
            switch (statisticPage)
            {
                // Pages 1, 9 and 2 are handled the same way: the shop list and statistic type are
                // shown, the dimension is hidden, and the type options take values 1 to 4 with
                // value 1 checked.
                case 1:
                    Q("#warehouse_ids").DbBindSelect("setting.Warehouse.mine");
                    Q("#statistic_dimension").SetStyleAttr("display", "none");
                    Q("#statistic_type").SetStyleAttr("display", "block");
                    Q("#shop_list").SetStyleAttr("display", "block");
                    typeName = new[] { "下单日期", "支付日期", "审核日期", "发货日期" };
                    for (int i = 0; i < typeName.Length; i++)
                    {
                        Element item = new Element("option")
                            .SetAttr("value", i + 1)
                            .SetText(typeName[i]);
                        typeValue.Append(item);
                    }
                    Q("widget[field='statistic_type'] > popup > option[value=1]").SetAttr("checked")
                        .SetState(ElementState.STATE_CHECKED);
                    break;
                case 9:
                    Q("#warehouse_ids").DbBindSelect("setting.Warehouse.mine");
                    Q("#statistic_dimension").SetStyleAttr("display", "none");
                    Q("#statistic_type").SetStyleAttr("display", "block");
                    Q("#shop_list").SetStyleAttr("display", "block");
                    typeName = new[] { "下单日期", "支付日期", "审核日期", "发货日期" };
                    for (int i = 0; i < typeName.Length; i++)
                    {
                        Element item = new Element("option")
                            .SetAttr("value", i + 1)
                            .SetText(typeName[i]);
                        typeValue.Append(item);
                    }
                    Q("widget[field='statistic_type'] > popup > option[value=1]").SetAttr("checked")
                        .SetState(ElementState.STATE_CHECKED);
                    break;
                case 2:
                    Q("#warehouse_ids").DbBindSelect("setting.Warehouse.mine");
                    Q("#statistic_dimension").SetStyleAttr("display", "none");
                    Q("#statistic_type").SetStyleAttr("display", "block");
                    Q("#shop_list").SetStyleAttr("display", "block");
                    typeName = new[] { "下单日期", "支付日期", "审核日期", "发货日期" };
                    for (int i = 0; i < typeName.Length; i++)
                    {
                        Element item = new Element("option")
                            .SetAttr("value", i + 1)
                            .SetText(typeName[i]);
                        typeValue.Append(item);
                    }
                    Q("widget[field='statistic_type'] > popup > option[value=1]").SetAttr("checked")
                        .SetState(ElementState.STATE_CHECKED);
                    break;
                // Page 3 shows only the dimension popup. Its five options are numbered from 0, so
                // 0 is the default, unlike page 8, whose options start at 1.
                case 3:
                    Q("#warehouse_ids").DbBindSelect("setting.Warehouse.mine");
                    Q("#statistic_dimension").SetStyleAttr("display", "block");
                    Q("#statistic_type").SetStyleAttr("display", "none");
                    Q("#shop_list").SetStyleAttr("display", "none");
                    dimensionNames = new[] { "按照单品统计", "按照货品品牌统计", "按照货品分类统计", "按照仓库统计", "按照货品统计" };
                    for (int i = 0; i < dimensionNames.Length; i++)
                    {
                        Element item = new Element("option")
                            .SetAttr("value", i )
                            .SetText(dimensionNames[i]);
                        dimensionValue.Append(item);
                    }
                    Q("widget[field='statistic_dimension'] > popup > option[value=0]").SetAttr("checked")
                        .SetState(ElementState.STATE_CHECKED);
                    break;
                // Page 4 hides all three optional blocks and adds no options.
                case 4:
                    Q("#warehouse_ids").DbBindSelect("setting.Warehouse.mine");
                    Q("#statistic_dimension").SetStyleAttr("display", "none");
                    Q("#statistic_type").SetStyleAttr("display", "none");
                    Q("#shop_list").SetStyleAttr("display", "none");
                    break;
                // Page 5 shows the type popup with two options numbered 0 and 1, with 0 checked,
                // and hides the shop list.
                case 5:
                    Q("#warehouse_ids").DbBindSelect("setting.Warehouse.mine");
                    Q("#statistic_dimension").SetStyleAttr("display", "none");
                    Q("#statistic_type").SetStyleAttr("display", "block");
                    Q("#shop_list").SetStyleAttr("display", "none");
                    typeName = new[] { "制单日期", "审核时间" };
                    for (int i = 0; i < typeName.Length; i++)
                    {
                        Element item = new Element("option")
                            .SetAttr("value", i)
                            .SetText(typeName[i]);
                        typeValue.Append(item);
                    }
                    Q("widget[field='statistic_type'] > popup > option[value=0]").SetAttr("checked")
                        .SetState(ElementState.STATE_CHECKED);
                    break;
                // Page 6 is the only page that binds virtual warehouses; all optional blocks are
                // hidden.
                case 6:
                    Q("#warehouse_ids").DbBindSelect("setting.strategy.VirtualWarehouse.mineAll");
                    Q("#statistic_dimension").SetStyleAttr("display", "none");
                    Q("#statistic_type").SetStyleAttr("display", "none");
                    Q("#shop_list").SetStyleAttr("display", "none");
                    break;

                // Page 7 shows only the shop list.
                case 7:
                    Q("#warehouse_ids").DbBindSelect("setting.Warehouse.mine");
                    Q("#statistic_dimension").SetStyleAttr("display", "none");
                    Q("#statistic_type").SetStyleAttr("display", "none");
                    Q("#shop_list").SetStyleAttr("display", "block");
                    break;
                // Page 8 shows the dimension popup and the shop list; its three options take
                // values 1, 2 and 3, with 1 checked.
                case 8:
                    Q("#warehouse_ids").DbBindSelect("setting.Warehouse.mine");
                    Q("#statistic_dimension").SetStyleAttr("display", "block");
                    Q("#statistic_type").SetStyleAttr("display", "none");
                    Q("#shop_list").SetStyleAttr("display", "block");
                    dimensionNames = new[] { "按店铺统计", "按仓库统计", "按店铺、仓库统计" };
                    for (int i = 0; i < dimensionNames.Length; i++)
                    {
                        Element item = new Element("option")
                            .SetAttr("value", i+1)
                            .SetText(dimensionNames[i]);
                        dimensionValue.Append(item);
                    }
                    Q("widget[field='statistic_dimension'] > popup > option[value=1]").SetAttr("checked")
                        .SetState(ElementState.STATE_CHECKED);
                    break;
            }

        }

        /// <summary>
        /// Sets the cycle field and rebuilds the export_time options to match it. With isDefault
        /// true, export_time is set to 1, which is the first option in both the weekly and the
        /// monthly lists.
        /// </summary>
        private void createExportTimeCondition(int exportCycle = 1, bool isDefault = true)
        {
            Element block = Q("[field='export_time']");
            Element exportTimeSelect = Q("widget[field='export_time'] > popup");
            Q("[field=export_cycle]").SetValue(exportCycle);
            exportTimeSelect.Clear();
            // Cycle 0 hides export_time entirely, and its options stay empty.
            if (exportCycle == 0)
            {
                block.SetStyleAttr("display", "none");
            }
            else if (exportCycle == 1)
            {
                block.SetStyleAttr("display", "block");
                // Weekly: seven options valued 1 to 7, so value 1 is labelled with weeks[0].
                for (int i = 0; i < 7; i++)
                {
                    Element item = new Element("option")
                        .SetAttr("value", i + 1)
                        .SetText(weeks[i]);
                    exportTimeSelect.Append(item);
                }
            }
            else
            {
                // Any cycle other than 0 or 1 gets the monthly list: options 1 to 30, each
                // labelled with its number plus a day suffix.
                block.SetStyleAttr("display", "block");
                for (int i = 1; i <= 30; i++)
                {
                    Element item = new Element("option")
                        .SetAttr("value", i )
                        .SetText(i + "号");
                    exportTimeSelect.Append(item);
                }
            }
            if (isDefault)
            {
                block.SetValue(1);
            }
        }
    }

    /// <summary>
    /// Arguments for ExportTimingSettingEditWindow. title sets the dialog title and isEdit selects
    /// create or update. recId identifies the record to load and update, and page is the statistic
    /// page used to build the controls before the record loads.
    /// </summary>
    public class ExportStrategyParams
    {
        public string title;
        public bool isEdit;
        public int recId;
        public int page;
    }
}
