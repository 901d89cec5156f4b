/*
 * Edits the planned or average cost of one spec, optionally per warehouse. OnLoad copies the
 * StockCostEditParams into the form and decides which fields can be edited. OnSave validates the
 * input, sends the cost through DB.Call and closes with IDOK, which callers treat as the signal to
 * refresh. args.Type picks the call: 1 goes to adjustPlannedPrice and any other value goes to
 * updateAvgCost.
 */
using System;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/cost/stock_cost_edit.html", Title = "调整计划成本", Width = 540, Height = 330,
        Style = Style.WS_POPUPWINDOW)]
    class StockCostEditWindow : BaseWindow<StockCostEditParams>
    {
        protected override void OnLoad()
        {
            bool isMulWarehouseCost = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse").ToBool();
            if (!isMulWarehouseCost)
            {
                Q("#warehouse_list").SetStyleAttr("display", "none");             
            }
            
            this.Field("warehouse_id").Value = args.WarehouseId;
            this.Field("spec_no").Value = args.SpecNo;
            this.Field("spec_name").Value = args.SpecName;
            this.Field("goods_name").Value = args.GoodsName;
            this.Field("defect").Value = args.Defect;
            
            // A new entry clears the disabled state on defect so it can be chosen. An existing
            // entry shows its current cost in both cost and current_cost.
            if (args.New)
            {
                this.Field("defect").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
            }
            else
            {
               this.Field("cost").Value = args.CurrentCost;
               this.Field("current_cost").Value = args.CurrentCost;
            }

            // A known warehouse is locked. Warehouse 0 stays selectable, and OnSave then demands a
            // choice when multi-warehouse costing is on.
            if (args.WarehouseId > 0)
            {
                this.Field("warehouse_id").SetState(ElementState.STATE_DISABLED,ElementState.STATE_NONE, true); 

            }

            if (args.Type == 2)
            {
                SetTitle("修改实际成本");
            }
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            bool isMulWarehouseCost = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse").ToBool();
            if (isMulWarehouseCost && this.Field("warehouse_id").IntegerValue == 0)
            {
                Alert("请选择仓库");
                return;
            }
            decimal cost = this.Field("cost").DecimalValue;
            string remark = this.Field("remark").StringValue;
            // For an existing cost, an unchanged value is refused and a change over 10% asks for
            // confirmation. Example: current 10 and new 11.5 give 1.5/10 = 0.15, which prompts;
            // 10.8 gives 0.08, which does not. The CurrentCost > 0 test comes first, so a zero
            // cost never reaches the division.
            if (!args.New)
            {
                if (cost == args.CurrentCost)
                {
                    Alert("成本无变化，无需保存");
                    return;
                }
                else if (args.CurrentCost > 0 && 
                         Math.Abs(args.CurrentCost - cost)/ args.CurrentCost > 0.1m &&
                         !Confirm("成本价改动幅度比较大,确定修改吗?"))
                {
                    return;
                }
            }
            else
            {
                // New entries take the warehouse chosen in the form.
                args.WarehouseId = this.Field("warehouse_id").IntegerValue;
            }

            if (args.Type == 1)
            {
                using (DB.Protect(true, 180000))
                {
                    DB.Call("finance.StockCost.adjustPlannedPrice", args.WarehouseId, args.SpecId,
                                            this.Field("defect").BoolValue, cost, args.New,remark);
                }
            }
            else
            {
                DB.Call("finance.StockCost.updateAvgCost", args.WarehouseId, args.SpecId,
                                            this.Field("defect").BoolValue,cost,remark);
            }
            
            // Reached only after the call returns; if the call throws, the dialog stays open.
            EndDialog(IDOK);
        }
    }
}
