/*
 * Lets each warehouse have its own logistics choice. On load, earlier overrides in args.Values,
 * keyed by warehouse id, are applied to the bound rows. On save, only rows whose choice differs
 * from the row's def attribute are collected, and they replace args.Values before the dialog
 * closes with 1.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
    using Model;

    [Window(View = "setting/logistics/logistics_by_warehouse.html", Title = "仓库指定物流", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 840, Height = 600)]
    internal class LogisticsByWarehouseWindow : BaseWindow<FlowChartJsonOptionParams>
    {
        public LogisticsByWarehouseWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#warehouse_list").DbBind("setting.Warehouse.logisticsByWarehouse");
            // Without earlier values, each row keeps the logistics bound from the query.
            if (args.Values != null)
            {
                A("#warehouse_list tr:not(.header)").ForEach((Element e) =>
                {
                    string warehouseId = e.GetData("warehouse_id", string.Empty);
                    if (args.Values.ContainsKey(warehouseId))
                    {
                        e.Q("button[field=logistics_id]").SetValue(args.Values[warehouseId].ToInteger());
                    }
                });
            }
        }

        [Click("#btn_save")]
        void OnSave()
        {
            var Values = new Dictionary<string, object>();
            var tabel = Q("#warehouse_list");
            foreach (Element tr in tabel.Rows())
            {
                string warehouseId = tr.GetData("warehouse_id", string.Empty);
                var defLogisticsId = tr.AttrInt("def", 0);
                var logisticsId = tr.Q("button[field=logistics_id]").IntegerValue;
                // A choice equal to the row's default is left out, so Values holds only overrides
                // and may be empty.
                if (defLogisticsId == logisticsId)
                {
                    continue;
                }

                Values[warehouseId] = logisticsId;
            }

            this.args.Values = Values;
            EndDialog(1);
        }
    }
}
