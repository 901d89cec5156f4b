/*
 * Lets the user pick bills of materials from a searchable list into a selected list, where each
 * row has a process count and a total fee, and keeps running material and product totals in two
 * more lists. Adding, editing or deleting selected rows changes those totals by the change in
 * count, through MaterialAndProductCalculation. Each count editor stores an "oldProcessCount"
 * baseline that edits are measured against, so every path that sets a count also refreshes it.
 * Save hands the totals and three id-to-quantity maps back through args. The two submit buttons
 * instead send the counts and the process_info inputs to a server call that creates production
 * orders.
 */
using CommonUtil;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "goods/bom_process/bom_batch_select.html", Title = "批量物料单选择", Width=1300, Height=800)]
    class BomBatchSelectWindow : BaseWindow<BomBatchSelectParam>
    {
        /// <summary>
        /// Scratch copy of the baseline read in OnProcessCountLostFocus; the per-row baseline
        /// itself lives in each count editor's "oldProcessCount" data.
        /// </summary>
        int oldProcessCount;
        /// <summary>
        /// Running row numbers for newly appended material and product rows; they only ever
        /// increase.
        /// </summary>
        int materialIndex;
        int productIndex;

        /// <summary>
        /// Starts at 1, so in multi mode OnLoad hides the quick submit button until OnChangeType
        /// selects another type.
        /// </summary>
        int type = 1;//生产单类型，1: 普通生产单，2：简易生产单

        public BomBatchSelectWindow()
        {
            
        }

        protected override void OnLoad()
        {
            // Multi mode hides plain save and shows one submit button chosen by type. Otherwise
            // the process info section and both submit buttons are hidden, leaving only save.
            if (args.isMulti)
            {
                Q("#btn_save").SetStyleAttr("display", "none");
                if (type == 1)
                {
                    Q("#btn_save_and_submit_quick").SetStyleAttr("display", "none");
                }
                else
                {
                    Q("#btn_save_and_submit").SetStyleAttr("display", "none");
                }
            }
            else
            {
                Q("#process_info").SetStyleAttr("display", "none");
                Q("#btn_save_and_submit").SetStyleAttr("display", "none");
                Q("#btn_save_and_submit_quick").SetStyleAttr("display", "none");
            }

            // Registers process.Bom.getDetail on both detail lists, the same call OnBindTab later
            // binds them with.
            Q("#material_list").Xcall("attach", "process.Bom.getDetail");
            Q("#product_list").Xcall("attach", "process.Bom.getDetail");

            // Fills the BOM list once on open with the search bar's initial values.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            // Forced after collecting the bar's inputs, so any bar value for is_disabled is
            // overwritten.
            qp["is_disabled"] = 0;
            Q("#bom_list").DbPageBind("process.Bom.query", qp);
        }

        [MouseClick("#btn_search_by_product_spec_no")]
        void OnClickSearchByProductSpecNo()
        {
            ExcelColumnImportParams cip = new ExcelColumnImportParams
            {
                Title = "导入成品商家编码",
                ColumnName = "成品商家编码",
                MaxCharCount = 39
            };

            // The search bar is ignored here: a fresh parameter set is built, no_list_type says
            // which column the imported values belong to, and the values go to the query as an
            // extra argument.
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, cip) == IDOK)
            {
                Dictionary<string, object> qp = new Dictionary<string, object>();
                qp["is_disabled"] = 0;
                qp["no_list_type"] = "product_spec_no";
                Q("#bom_list").DbPageBind("process.Bom.query", qp, cip.ColumnData);
            }
        }

        [MouseClick("#btn_search_by_bom_no")]
        void OnClickSearchByBomNo()
        {
            ExcelColumnImportParams cip = new ExcelColumnImportParams
            {
                Title = "导入物料清单编号",
                ColumnName = "物料清单编号",
                MaxCharCount = 39
            };

            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, cip) == IDOK)
            {
                Dictionary<string, object> qp = new Dictionary<string, object>();
                qp["is_disabled"] = 0;
                // Same flow as the product code import, but the imported values are matched as BOM
                // numbers.
                qp["no_list_type"] = "bom_no";
                Q("#bom_list").DbPageBind("process.Bom.query", qp, cip.ColumnData);
            }
        }

        [DblClickTR("#bom_list>tr:not(.header)")]
        [Command("#mnu_select")]
        void OnDbClickBomList()
        {
            List<int> noAdapterIds = new List<int>();
            int lastBomId = 0;
            // A BOM already in the selected list gets one more unit; new ones are collected so
            // that a single getAdapter call can fetch all of them.
            foreach (int rec_id in Q("#bom_list").SelectedRowsId(false))
            {
                Element row = Q(string.Format("#bom_selected_list > tr[rec_id={0}]", rec_id));
                
                if (row == null)
                {
                    noAdapterIds.Add(rec_id);
                }
                else
                {
                    Element processCount = row.Field("process_count");
                    // Example: count 2, fee 5, total 10 becomes count 3 and total 15, and the
                    // baseline becomes 3.
                    processCount.SetValue(processCount.IntegerValue + 1);
                    // Without this the next manual edit would compute its change from a stale
                    // baseline.
                    Q(string.Format("#bom_selected_list > tr[rec_id={0}] > td:not(.readonly) > edit[field='process_count']", rec_id)).SetData("oldProcessCount", processCount.IntegerValue);

                    Element totalFee = row.Field("total_fee");
                    totalFee.SetValue(totalFee.DecimalValue + row.Field("fee").DecimalValue);
                }

                lastBomId = rec_id;
            }

            if (noAdapterIds.Count > 0)
            {
                IList<object> noAdapterBoms = DB.Call("process.Bom.getAdapter", noAdapterIds) as IList<object>;
                foreach (Row noAdapterBom in noAdapterBoms)
                {
                    // Each new row is cloned from the hidden template and bound to its adapter
                    // row; its baseline is 1, matching the single unit just added.
                    Q("#bom_selected_temp > tr").Clone().AppendTo(Q("#bom_selected_list")).Bind(noAdapterBom, "bom_id", "process.Bom.getAdapter");
                    object bom_id = noAdapterBom["bom_id"];
                    Q(string.Format("#bom_selected_list > tr[rec_id={0}] > td:not(.readonly) > edit[field='process_count']", bom_id)).SetData("oldProcessCount", 1);
                }
            }

            //关闭全选效果，以免修改多条信息
            if (lastBomId != 0)
            {
                // Afterwards only the last processed BOM is checked and scrolled into view.
                Q("#bom_selected_list").UnselectAll();
                Q(string.Format("#bom_selected_list > tr[rec_id={0}]", lastBomId)).SetState(ElementState.STATE_CHECKED).ScrollToView(false, false);
            }
            //计算，物料和成品数量
            foreach (int rec_id in Q("#bom_list").SelectedRowsId(false))
            {
                MaterialAndProductCalculation(rec_id, 1);
            }
        }

        [ClickTR("#bom_list>tr:not(.header)")]
        void OnClickView()
        {
            // Uses the checked row; the tabs pass its rec id to OnBindTab as the BOM id.
            Element el = Q("#bom_list > tr:checked");
            if (el == null) return;
            int recId = el.RecId();

            this.BindTab("#bottom_tabs", OnBindTab, recId);
        }

        [Expanded("#bottom_tabs")]
        void OnChangeTabs()
        {
            // Rebinding on expand loads whichever tab just became visible for the current row.
            OnClickView();
        }

        void OnBindTab(string name, Element el, int bomId)
        {
            // The second argument to getDetail is 0 for raw materials and 1 for products, the same
            // flags MaterialAndProductCalculation uses.
            switch (name)
            {
                case "raw_material":
                    Q("#material_list").DbBind("process.Bom.getDetail", 0, bomId);
                    break;
                case "product":
                    Q("#product_list").DbBind("process.Bom.getDetail", 1, bomId);
                    break;
            }
        }

        [EditValueChanged("#bom_selected_list > tr > td:not(.readonly) > edit[field='process_count']")]
        void OnProcessCountLostFocus(Element e)
        {
            // Example: baseline 3, entered 5, fee 4 sets the total to 20 and adds 2 BOMs' worth of
            // materials and products. Entering 0 removes 3 BOMs' worth and destroys the row.
            var rawValue = e.GetValue();
            if (rawValue == null || rawValue.ToString().Trim().Length == 0)
            {
                // An empty cell is still being edited; keep the baseline until a number is entered.
                return;
            }
            // A missing baseline reads as 0.
            oldProcessCount = e.GetData("oldProcessCount", 0);
            int processCount = e.GetValue().ToInteger();
            if (oldProcessCount != processCount)
            {
                Element tr = e.SelectParent("td").SelectParent("tr");
                Element totalFee = tr.Field("total_fee");
                decimal fee = tr.Field("fee").DecimalValue;
                totalFee.SetValue(processCount * fee);

                int recId = tr.RecId();
                MaterialAndProductCalculation(recId, processCount - oldProcessCount);

                if (processCount <= 0)
                {
                    tr.Destroy(true);
                }
            }

            // Stored even when the value is unchanged, so the next edit measures its change from
            // this value.
            e.SetData("oldProcessCount", processCount);
        }

        [Command("#mnu_delete")]
        void OnSelectedBomDelete()
        {
            List<Element> trs = this.A("#bom_selected_list > tr:checked");
            foreach (Element tr in trs)
            {
                // Removes the row's full count of materials and products before the row itself is
                // destroyed.
                MaterialAndProductCalculation(tr.RecId(), -tr.Field("process_count").IntegerValue);
                tr.Destroy(true);
            }
        }

        /// <summary>
        /// 物料和成品清单显示及汇总计算
        /// </summary>
        /// <param name="bomId"></param>
        /// <param name="increaseFactor">增长因子（+1，0，-1）</param>
        void MaterialAndProductCalculation(int bomId, int increaseFactor)
        {
            var bom_material = DB.Call("process.Bom.getDetail", 0, bomId) as IList<object>;
            foreach (Row row in bom_material)
            {
                object specId = row["spec_id"];

                Element tr = Q(string.Format("#material_selected_list > tr[rec_id={0}]", specId));
                if (tr == null)
                {
                    materialIndex++;
                    Q("#material_selected_temp > tr").Clone().AppendTo(Q("#material_selected_list")).Bind(row, "spec_id", "process.Bom.getDetail").Field(string.Empty).SetValue(materialIndex);
                }
                else
                {
                    Element num = tr.Field("num");
                    num.SetValue(num.DecimalValue + row["num"].ToDecimal() * increaseFactor);
                    if (num.DecimalValue <= 0)
                    {
                        tr.Destroy(true);
                    }
                }
            }

            var bom_product = DB.Call("process.Bom.getDetail", 1, bomId) as IList<object>;
            foreach (Row row in bom_product)
            {
                object specId = row["spec_id"];

                Element tr = Q(string.Format("#product_selected_list > tr[rec_id={0}]", specId));
                if (tr == null)
                {
                    productIndex++;
                    Q("#product_selected_temp > tr").Clone().AppendTo(Q("#product_selected_list")).Bind(row, "spec_id", "process.Bom.getDetail").Field(string.Empty).SetValue(productIndex);
                }
                else
                {
                    Element num = tr.Field("num");
                    num.SetValue(num.DecimalValue + row["num"].ToDecimal() * increaseFactor);
                    if (num.DecimalValue <= 0)
                    {
                        tr.Destroy(true);
                    }
                } 
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // The count includes the header row, so a value of 1 or less means no BOM is selected.
            int bomCount = Q("#bom_selected_list").ChildrenCount;

            if (bomCount <= 1)
            {
                this.Alert("请选择物料清单");
                return;
            }

            int totalProcessCount = 0;
            decimal totalFee = 0;

            // Keys are row rec ids. Dictionary.Add throws if the same id appears twice.
            Dictionary<int, int> bomInfos = new Dictionary<int, int>();//键：物料清单ID  值：生产数量
            Dictionary<int, decimal> materialInfos = new Dictionary<int, decimal>();//键：规格ID  值：物料数量
            Dictionary<int, decimal> productInfos = new Dictionary<int, decimal>();//键：规格ID  值：成品数量

            //forEach物料清单
            this.ForEach(element =>{
                totalProcessCount += element.Field("process_count").IntegerValue;
                totalFee += element.Field("total_fee").DecimalValue;
                bomInfos.Add(element.RecId(), element.Field("process_count").IntegerValue);
            }, "#bom_selected_list>tr:not(.header)");

            //forEach物料
            this.ForEach(element => {
                materialInfos.Add(element.RecId(), element.Field("num").DecimalValue);
            }, "#material_selected_list>tr:not(.header)");

            //forEach成品
            this.ForEach(element => {
                productInfos.Add(element.RecId(), element.Field("num").DecimalValue);
            }, "#product_selected_list>tr:not(.header)");

            // The caller reads these fields from args after the dialog ends with 1.
            this.args.totalFee = totalFee;
            this.args.totalProcessCount = totalProcessCount;
            this.args.bomInfos = bomInfos;
            this.args.materialInfos = materialInfos;
            this.args.productInfos = productInfos;

            //关闭窗口
            this.EndDialog(1);
        }

        [Click("#btn_save_and_submit")]
        void OnClickSaveAndSubmit()
        {
            int bomCount = Q("#bom_selected_list").ChildrenCount;

            if (bomCount <= 1)
            {
                this.Alert("请选择物料清单");
                return;
            }

            Dictionary<int, int> bomInfos = new Dictionary<int, int>();//键：物料清单ID  值：生产数量
            //forEach物料清单
            this.ForEach(element =>{
                bomInfos.Add(element.RecId(), element.Field("process_count").IntegerValue);
            }, "#bom_selected_list>tr:not(.header)");

            //基础信息
            Dictionary<string, object> process = this.Q("#process_info").Inputs("[field]:not([not_update]):not([not_insert])");

            // The server returns the number of production orders it created, which is shown to the
            // user.
            int processCount = (int)DB.Call("process.Process.batchCreateByBom", process, bomInfos);

            this.Alert("共成功生成" + processCount + "张生产单");

            //关闭窗口
            this.EndDialog(1);
        }

        [Click("#btn_save_and_submit_quick")]
        void OnClickSaveAndSubmitQuick()
        {
            int bomCount = Q("#bom_selected_list").ChildrenCount;

            if (bomCount <= 1)
            {
                this.Alert("请选择物料清单");
                return;
            }

            Dictionary<int, int> bomInfos = new Dictionary<int, int>();//键：物料清单ID  值：生产数量
            //forEach物料清单
            this.ForEach(element => {
                bomInfos.Add(element.RecId(), element.Field("process_count").IntegerValue);
            }, "#bom_selected_list>tr:not(.header)");

            //基础信息
            Dictionary<string, object> process = this.Q("#process_info").Inputs("[field]:not([not_update]):not([not_insert])");

            // Same flow as OnClickSaveAndSubmit, but the quick server call is used; this button is
            // shown for types other than 1.
            int processCount = (int)DB.Call("process.Process.batchCreateByBomQuick", process, bomInfos);

            this.Alert("共成功生成" + processCount + "张生产单");

            //关闭窗口
            this.EndDialog(1);
        }

        [SelectChanged("#process_type")]
        void OnChangeType(Element e)
        {
            int val = e.IntegerValue;
            // Only toggles which submit button is shown; it does not re-check multi mode.
            this.type = val;
            if (this.type == 1)
            {
                Q("#btn_save_and_submit_quick").SetStyleAttr("display", "none");
                Q("#btn_save_and_submit").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#btn_save_and_submit").SetStyleAttr("display", "none");
                Q("#btn_save_and_submit_quick").SetStyleAttr("display", "block");
            }
        }
    }
}
