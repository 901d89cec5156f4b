/*
 * Main list of specific-cost records, with search, import and three actions. Two actions open
 * editing dialogs on the selected rows, for batch cost adjustment and batch cost relation. The
 * list is refreshed only when one of those dialogs returns IDOK. The third action opens the change
 * history for the checked row. Search rebinds the list from the toolbar's qp fields.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
        View = "finance/cost/specific_cost.html",
        Title = "个别计价",
        Width = 540,
        Height = 320,
        Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_THICKFRAME
    )]
    internal class SpecificCostWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // The list is attached to the same query name that search binds with.
            Q("#specific_cost_list").Xcall("attach", "finance.SpecificCost.query");
        }

        /// <summary>
        /// 搜索按钮点击
        /// </summary>
        [Htmlayout.Click("#btn_search")]
        private void OnSearch()
        {
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#specific_cost_list").DbPageBind("finance.SpecificCost.query", queryParam);
        }

        /// <summary>
        /// 编辑个别计价详情
        /// </summary>
        [Htmlayout.Command("#mnu_specific_cost_change")]
        private void OnSpecificCostDetail()
        {
            // Works on the checked row; with none checked nothing happens.
            var newRow = Q("#specific_cost_list > tr:checked");
            if (newRow == null)
            {
                return;
            }
            // Passes the record id plus the row's spec_id and warehouse_id data, each 0 when
            // absent.
            var param = new SpecificCostChangeParams
            {
                specId = newRow.GetData("spec_id", 0),
                specificId = newRow.RecId(),
                warehouseId = newRow.GetData("warehouse_id", 0)
            };
            this.DoModal<SpecificCostChangeWindow, SpecificCostChangeParams>(null, param, null);
        }

        /// <summary>
        /// 调整价格
        /// </summary>
        [Htmlayout.Command("#mnu_adjust_price")]
        private void OnModifyAdjustPrice()
        {
            var specificCostList = Q("#specific_cost_list");
            if (specificCostList.NoneSelectedRow())
            {
                Alert("请选择要调价的个别计价", false, "旺店通ERP旗舰版");
                return;
            }
            var cngList = specificCostList.SelectedRows();
            var editList = new List<SpecificCostEditParams>();

            foreach (var element in cngList)
            {
                // Each selected row becomes one edit entry. CurrentCost comes from the displayed
                // cost field and fills both cost columns of the edit dialog.
                var editListCache = new SpecificCostEditParams()
                {
                    RecId = element.RecId(),
                    WarehouseId = element.GetData("warehouse_id", 0),
                    Defect = element.GetData("defect", false),
                    SpecNo = element.Field("spec_no").StringValue,
                    SpecName = element.Field("spec_name").StringValue,
                    GoodsName = element.Field("goods_name").StringValue,
                    BatchNo = element.Field("batch_no").StringValue,
                    ExpireDate = element.Field("expire_date").StringValue,
                    StockinNo = element.Field("stockin_no").StringValue,
                    CurrentCost = element.Field("cost").DecimalValue,
                };
                editList.Add(editListCache);
            }

            // The list is refreshed only when the edit dialog closes with IDOK, which it does
            // after a save with no errors.
            if (this.DoModal<SpecificCostListEditWindow, List<SpecificCostEditParams>>(null, editList, null) != IDOK)
            {
                return;
            }
            specificCostList.DbRefresh();

        }

        [Htmlayout.Click("[import_code='specific_cost_new_import'] button")]
        private void OnImportNew(Htmlayout.Element e)
        {
            var importViewTarget = Q("[import_code='specific_cost_new_import']");
            importViewTarget.Import();
        }

        //关联批次成本
        [Htmlayout.Command("#mnu_relation_specific_price")]
        private void OnRelationSpecificPrice()
        {
            var specificCostList = Q("#specific_cost_list");
            if (specificCostList.NoneSelectedRow())
            {
                Alert("请选择要关联批次成本的记录", false, "旺店通ERP旗舰版");
                return;
            }
            var newRow = specificCostList.SelectedRow();
            // Allowed when src_order_type is 33 or the row's num is negative; any other row is
            // refused with a notice.
            if (newRow.GetData("src_order_type", 0).ToInteger() != 33 && newRow.Field("num").IntegerValue >= 0)
            {
                Alert("该功能仅支持盘亏类型或者剩余数量为负数的单据关联批次成本", false, "旺店通ERP旗舰版");
                return;
            }

            // Only the record id is passed; the relation dialog loads its own rows from it.
            if (this.DoModal<SpecificCostRelationPriceWindow, int>(null, newRow.RecId(), null) != IDOK)
            {
                return;
            }
            specificCostList.DbRefresh();
        }

    }
}
