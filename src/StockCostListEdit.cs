/*
 * Edits stock costs for a batch of specs, one table row per StockCostEditParams entry, and saves
 * them through one of two batch calls. The Type of the first entry sets the mode for the whole
 * batch: on load it can enable the warehouse and defect editors and retitle the window, and on
 * save it selects the call. Editing a warehouse, remark or avg_cost cell records that element's
 * UID, and the apply-all button copies its current value into the same field of every row.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    class StockCostEditParams
    {
        public bool New;
        public int WarehouseId;
        public int SpecId;
        public bool Defect;
        public string SpecNo;
        public string GoodsName;
        public string SpecName;
        public decimal CurrentCost;
        public int Type = 1;
    }

    [Window(View = "finance/cost/stock_cost_list_edit.html", Title = "批量调整成本", Style = Style.WS_POPUPWINDOW | Style.WS_CAPTION, Width = 1200, Height = 580)]
    class StockCostListEditWindow : BaseWindow<List<StockCostEditParams>>
    {
        uint lastChangeUid;
        protected override void OnLoad()
        {
            Q("[hf='spec_id']").SetStyleAttr("display", "none", true);
            bool mulWarehouseCost = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse").ToBool();
            if (!mulWarehouseCost)
            {
                Q("[hf='warehouse_id']").SetStyleAttr("display", "none", true);
            }
            //录入成本就将仓库、正次品是否禁用了。但是批量调整成本我们又要判断
            if (args.Count > 0 && args[0].Type == 3)
            {
                // Type 3 re-enables both editors so warehouse and defect can be chosen per row;
                // the Count check keeps an empty list from failing on args[0].
                Q("[field=warehouse_id]").RemoveAttr("disabled",true);
                Q("[field=defect]").RemoveAttr("disabled", true);
                this.SetTitle("录入成本");
            }
            
            foreach(StockCostEditParams temp in this.args)
            {
                IDictionary<string, object> mData = new Dictionary<string, object>();
                mData.Add("warehouse_id", temp.WarehouseId);
                mData.Add("spec_id", temp.SpecId);
                mData.Add("spec_no", temp.SpecNo);
                mData.Add("goods_name", temp.GoodsName);
                mData.Add("spec_name", temp.SpecName);
                mData.Add("defect", temp.Defect);
                mData.Add("current_cost", temp.CurrentCost);
                mData.Add("avg_cost", temp.CurrentCost); // 默认设置为当前成本
                // Each row is a clone of the template row bound to these eight keys, so avg_cost
                // starts equal to current_cost.
                Q("#stock_cost_list_temp > tr").Clone().AppendTo(Q("#stock_cost_list"), true).Bind(mData, "warehouse_id", "spec_id", "spec_no", "goods_name", "spec_name", "defect", "current_cost", "avg_cost");
            }
        }

        [Click("#btn_save")]
        void OnSave()
        {
            bool isMulWarehouseCost = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse").ToBool();
            Element el = Q("#stock_cost_list");
            List<Dictionary<string, object>> stockCostList = new List<Dictionary<string, object>>();// 存放表格里的数据
            el.ForEach(element =>
            {
                // With multi-warehouse costing on, a row without a warehouse throws an
                // AlertException naming its spec_no, which leaves the loop before any batch call
                // is made.
                if (isMulWarehouseCost && element.Field("warehouse_id").IntegerValue == 0)
                {
                    throw new AlertException(element.Field("spec_no").StringValue + "请选择仓库");
                }
                // Only warehouse_id, spec_id, defect, avg_cost and remark are sent; rows marked
                // deleted and the header are skipped.
                Dictionary<string, object> oneObj = element.Fields(false, "warehouse_id", "spec_id", "defect", "avg_cost", "remark");// 转换为字典
                stockCostList.Add(oneObj); // 聚合表格里的所有数据
            }, "tr:not([deleted]):not(.header)");

            // Type 1 and Type 3 both call batchAdjustPlannedPrice and differ only in the flag,
            // false versus true, and Type 2 calls batchUpdateAvgCost; an empty list or any other
            // Type makes no call, leaving errList null.
            IList errList = null;
            //调整商品计划价
            if (args.Count > 0 && args[0].Type == 1)
            {
                errList = (IList)DB.Call("finance.StockCost.batchAdjustPlannedPrice", stockCostList, false);
            }
            //录入商品计划价
            else if(args.Count > 0 && args[0].Type == 3)
            {
                errList = (IList)DB.Call("finance.StockCost.batchAdjustPlannedPrice", stockCostList, true);
            }
            //调整平均值
            else if (args.Count > 0 && args[0].Type == 2)
             {
                 errList =(IList)DB.Call("finance.StockCost.batchUpdateAvgCost", stockCostList);
             }
            // Returned errors are shown in a modal list keyed by order_id, and the window closes
            // with IDOK whether or not there were errors.
            if (errList != null && errList.Count > 0)
            {
                ErrorListParams par = new ErrorListParams();
                par.Title = "错误列表";
                par.Key = "order_id";
                par.Head = new TupleList() {
                    { "error", "错误原因" },
                };

                par.Rows = errList;
                this.DoModal<ErrorListWindow, ErrorListParams>(null, par);
            }
            EndDialog(IDOK);
        }
        [Click("#btn_apply_all")]
        void OnClickAppyall()
        {
            // Only the last edited warehouse, remark or avg_cost element is used; a null lookup
            // makes the button do nothing.
            Element changeEdit = Element.ElementByUID(Hwnd(), lastChangeUid);
            if (changeEdit == null)
            {
                return;
            }
            // The field name and value both come from that element, so an avg_cost edit of 12.5
            // sets 12.5 in the avg_cost cell of every row not marked deleted.
            string filed = changeEdit.Attr("field");
            object newVal = changeEdit.Value;
            this.ForEach(element =>
            {
                element.Field(filed).SetValue(newVal, true);
            }, "#stock_cost_list>tr:not([deleted]):not(.header)");
        }
        [SelectChanged("#stock_cost_list > tr > td > widget[field='warehouse_id']")]
        //修改单行仓库后能执行一键设置
        void OnWarehouseIdEdit(Element e)
        {
            // These three handlers only record the UID, and nothing is applied until the apply-all
            // button is clicked.
            this.lastChangeUid = e.UID;
        }

        [EditValueChanged("#stock_cost_list > tr > td > edit[field='remark']")]
        //当修改单个行的备注时，给予能一键设置的权限
        void OnRemarkEdit(Element e)
        {
            this.lastChangeUid = e.UID;
        }

        [EditValueChanged("#stock_cost_list > tr > td > edit[field='avg_cost']")]
        //当修改单个行的成本时，给予能一键设置的权限
        void OnCostEdit(Element e)
        {
            this.lastChangeUid = e.UID;
        }
    }
}
