/*
 * Lets the user set new costs for selected specific-cost records and save them in one call. The
 * caller passes one parameter object per record, and each becomes a cloned table row. The last
 * cost or remark edit is remembered by element UID so its value can be copied to every row. Saving
 * collects the rows and shows any errors that come back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    class SpecificCostEditParams
    {
        public int Type = 1;

        public bool New;
        public int RecId;
        public int WarehouseId;
        public bool Defect;
        public string SpecNo;
        public string GoodsName;
        public string SpecName;
        public string BatchNo;
        public string ExpireDate;
        public string StockinNo;
        /// <summary>
        /// Fills both the read-only current cost and the editable new cost when the row is built.
        /// </summary>
        public decimal CurrentCost;
    }

    /// <summary>
    /// 批量调整成本
    /// </summary>
    [Window(
        View = "finance/cost/specific_cost_list_edit.html",
        Title = "批量调整成本",
        Width = 1200,
        Height = 580,
        Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_MINIMIZEBOX
    )]
    internal class SpecificCostListEditWindow : BaseWindow<List<SpecificCostEditParams>>
    {
        private uint lastChangeUid;

        protected override void OnLoad()
        {

            // Hides the rec_id column header; each row still binds rec_id and it is read back on
            // save.
            Q("[hf='rec_id']").SetStyleAttr("display", "none");

            foreach (var item in args)
            {
                IDictionary<string, object> param = new Dictionary<string, object>();
                param["rec_id"] = item.RecId;
                param["warehouse_id"] = item.WarehouseId;
                param["spec_no"] = item.SpecNo;
                param["goods_name"] = item.GoodsName;
                param["spec_name"] = item.SpecName;
                param["defect"] = item.Defect;
                param["batch_no"] = item.BatchNo;
                param["expire_date"] = item.ExpireDate;
                param["stockin_no"] = item.StockinNo;
                param["current_cost"] = item.CurrentCost;
                // The new cost starts equal to the current cost, so untouched rows are saved with
                // their existing cost.
                param["cost"] = item.CurrentCost;

                Q("#specific_cost_list_temp > tr").Clone().AppendTo(Q("#specific_cost_list"), true).Bind(
                    param,
                    "rec_id", "warehouse_id", "spec_no", "goods_name", "spec_name", "defect",
                    "batch_no", "expire_date", "stockin_no", "current_cost", "cost"
                );
            }
        }
        /// <summary>
        /// 保存按钮点击
        /// </summary>
        [Htmlayout.Click("#btn_save")]
        private void OnSave()
        {
            var specificCostEl = Q("#specific_cost_list");
            List<Dictionary<string, object>> specificCostList = new List<Dictionary<string, object>>();

            specificCostEl.ForEach(element =>
            {
                // Rows marked deleted and the header row are excluded. Each remaining row gives
                // rec_id, stockin_no, cost and remark.
                Dictionary<string, object> split = element.Fields(false, "rec_id", "stockin_no", "cost", "remark");
                specificCostList.Add(split);
            }, "tr:not([deleted]):not(.header)"
            );

            // A non-empty error list shows the errors and keeps the dialog open. A null or empty
            // list closes it with result 1.
            var errors = (IList)DB.Call("finance.SpecificCost.batchUpdateCost", specificCostList);
            if (errors != null && errors.Count > 0)
            {
                var param = new ErrorListParams()
                {
                    Title = "错误列表",
                    Key = "order_id",
                    Head = new TupleList { { "error", "错误原因" } },
                    Rows = errors,
                };
                this.DoModal<ErrorListWindow, ErrorListParams>(null, param, null);
            }
            else
            {
                EndDialog(1);
            }
        }

        [Htmlayout.Click("#btn_apply_all")]
        private void OnClickAppyall()
        {
            // Uses the UID saved by the last cost or remark edit; if no element matches it,
            // nothing happens.
            var lastChangeEl = Htmlayout.Element.ElementByUID(Hwnd(), lastChangeUid);
            if (lastChangeEl == null)
            {
                return;
            }
            var field = lastChangeEl.Attr("field");
            var val = lastChangeEl.Value;

            // Copies that edit's value into the same field of every live row, so it applies to
            // cost or remark depending on which was edited last.
            this.ForEach(element => element.Field(field).SetValue(val), "#specific_cost_list>tr:not([deleted]):not(.header)");
        }
        [Htmlayout.EditValueChanged("#specific_cost_list > tr > td > edit[field='remark']")]
        private void OnRemarkEdit(Htmlayout.Element e)
        {
            // Remark and cost edits overwrite the same UID, so only the latest edit of either kind
            // is applied.
            lastChangeUid = e.UID;
        }

        [Htmlayout.EditValueChanged("#specific_cost_list > tr > td > edit[field='cost']")]
        private void OnCostEdit(Htmlayout.Element e)
        {
            lastChangeUid = e.UID;
        }
    }
}
