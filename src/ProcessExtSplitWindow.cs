/*
 * Splits selected production records into a kept main part and a new split part, with a preview
 * step before the save. ProcessExtSplitWindow binds the selected ids and, when the split button is
 * clicked, checks each main row and builds preview rows from a template. Only after every row
 * passes are the main rows locked. Save sends the main rows' fields and data to splitProcessExt
 * and shows any failures it returns. The split-side and main-side procedure times of a row are
 * edited in ProductProcessTimeWindow. That window sums its estimate_time rows and joins them into
 * a times string, and the caller writes both back into the row's field and data. Reset clears the
 * preview and unlocks the main rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;
using Htmlayout;
using LorreZo.Service;

namespace LorreZo.Control
{

    [Window(View = "goods/bom_process/process_ext_split.html",
            Title = "生产单拆分详情",
            Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_SYSMENU,
            Width = 1200,
            Height = 650)]
    public class ProcessExtSplitWindow : BaseWindow<List<int>>
    {
        /// <summary>
        /// The display unit from local config, with a default of 1. ProductProcessTimeWindow reads
        /// the same key, so both windows use the same unit.
        /// </summary>
        private int type = LorreZo.Model.LDB.Cfg.Get("product_process_type", 1);

        /// <summary>
        /// This is read once when the window is created. Any value other than 1 keeps each row's
        /// existing purchase_no.
        /// </summary>
        private int isSplitPurchase = LorreZo.Model.DB.Cfg.Get("process_ext_split_purchase").ToInteger();

        protected override void OnLoad()
        {
            Q("#main_process_ext_list").DbBind("process.ext.ProcessExtSplit.querySplit", args, type);
            Q("#new_process_ext_list").Xcall("attach", "process.ext.ProcessExtSplit.getNewSplit");
            // Rows with no product (product_id 0) get both procedure times set to 0 and their
            // cells disabled, so their time dialogs cannot be used.
            ForEach((element) =>
            {
                int productId = element.GetData("product_id", 0);
                if (productId == 0)
                {
                    element.Field("split_procedure_time").SetValue(0, true);
                    element.Field("split_procedure_time").Parent.SetState(Htmlayout.ElementState.STATE_DISABLED, Htmlayout.ElementState.STATE_NONE, true);
                    element.Field("main_procedure_time").SetValue(0, true);
                    element.Field("main_procedure_time").Parent.SetState(Htmlayout.ElementState.STATE_DISABLED, Htmlayout.ElementState.STATE_NONE, true);
                }
            }, "#main_process_ext_list > tr:not(.header)");

           
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Preview rows exist only after a successful split click. The data sent below,
            // however, is read from the main rows.
            var newRows = A("#new_process_ext_list > tr:not(.header)");
            if (newRows == null || newRows.Count == 0)
            {
                Q("#error_tip").SetValue("拆分数量需大于0", true);
                return;
            }
            List<Dictionary<string, object>> splitList = new List<Dictionary<string, object>>();
            ForEach((element) =>
            {
                // split_procedure_times and main_procedure_times come from the time dialog, and
                // is_split_purchase is set on the row while the preview is built.
                Dictionary<string, object> datas = element.Fields(true, "rec_id", "split_num", "purchase_no", "split_estimate_arrive_date", "split_procedure_times", "main_procedure_times", "is_split_purchase");
                splitList.Add(datas);
            }, "#main_process_ext_list  > tr:not(.header)");

            // The server returns one entry per failed record. A non-empty list is shown keyed by
            // order_id and the window stays open. An empty list closes the dialog with result 1.
            IList info = (IList)LorreZo.Model.DB.Call("process.ext.ProcessExtSplit.splitProcessExt", splitList, type);
            if (info.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "生产单拆分失败原因",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "生产单编号" }, { "error", "错误原因" } },
                    Rows = info
                });
                return;
            }
            Alert("操作成功", false, "示例ERP旗舰版");
            EndDialog(1);
        }

    


        [Click("#btn_split_process_ext")]
        private void OnClickGenerateNewTrade()
        {
            // The preview is rebuilt from scratch on every click, and any old error text is
            // cleared first.
            Q("#new_process_ext_list").ListViewClear();
            Q("#error_tip").SetValue(string.Empty, true);
            if (!Validate(null, true))
            {
                return;
            }

            // A return inside the lambda only skips the current row, so later rows are still
            // checked and may add preview rows. isStop makes sure those rows are cleared
            // afterwards.
            var isStop = false;
            ForEach((element) =>
            {
                decimal oldNum = element.Field("old_num").DecimalValue;
                decimal splitNum = element.Field("split_num").DecimalValue;
                decimal purchaseNum = element.GetData("purchase_num", 0m).ToDecimal();

                // A row passes only when pstatus is between 30 and 40 inclusive and nothing has
                // been stocked in. For example, pstatus 35 with stockin_num 0 passes, while 45, or
                // any stockin_num above 0, fails.
                int pstatus = element.GetData("pstatus", 0m).ToInteger();
                decimal stockinNum = element.GetData("stockin_num", 0m).ToDecimal();
                var pData = element.Fields(true, "split_estimate_arrive_date");
                string splitArriveDate = pData["split_estimate_arrive_date"] == null ? null : pData["split_estimate_arrive_date"].ToString(); ;

                string oldPE = element.Field("process_ext_no").StringValue;

                // The empty-text check comes first, because the numeric checks below compare
                // DecimalValue.
                if (string.IsNullOrEmpty(element.Field("split_num").StringValue))
                {
                    Q("#error_tip").SetValue("拆分数量不能为空", true);
                    element.SetState(Htmlayout.ElementState.STATE_FOCUS, Htmlayout.ElementState.STATE_NONE, true);
                    element.SetStyleAttr("color", "red", true);
                    isStop = true;
                    return;
                }

                if (pstatus < 30 || pstatus > 40 || stockinNum > 0)
                {
                    Q("#error_tip").SetValue("请拆分引用采购单为“待审核/已审核，未入库”状态的生产单", true);
                    element.SetState(Htmlayout.ElementState.STATE_FOCUS, Htmlayout.ElementState.STATE_NONE, true);
                    element.SetStyleAttr("color", "red", true);
                    isStop = true;
                    return;
                }

                // With old_num 10, a split_num of 10 is rejected, and a split_num of 4 passes,
                // leaving 6 on the main side.
                if (oldNum <= splitNum)
                {
                    Q("#error_tip").SetValue("拆分数量不能大于或等于原始下单数量", true);
                    element.SetState(Htmlayout.ElementState.STATE_FOCUS, Htmlayout.ElementState.STATE_NONE, true);
                    element.SetStyleAttr("color", "red", true);
                    isStop = true;
                    return;
                }

                // A split_num of 0 passes the check above whenever old_num is positive, so it is
                // caught here.
                if (splitNum <= 0)
                {
                    Q("#error_tip").SetValue("拆分数量需大于0", true);
                    element.SetState(Htmlayout.ElementState.STATE_FOCUS, Htmlayout.ElementState.STATE_NONE, true);
                    element.SetStyleAttr("color", "red", true);
                    isStop = true;
                    return;
                }

                // purchase_num defaults to 0 when the row has no such data, so any positive split
                // fails this check.
                if (splitNum >= purchaseNum)
                {
                    Q("#error_tip").SetValue("拆分数量不能大于或等于所引用采购单数量", true);
                    element.SetState(Htmlayout.ElementState.STATE_FOCUS, Htmlayout.ElementState.STATE_NONE, true);
                    element.SetStyleAttr("color", "red", true);
                    isStop = true;
                    return;
                }

                // The all-zero datetime string is treated the same as a missing date.
                if (splitArriveDate == null || splitArriveDate.Equals("0000-00-00 00:00:00"))
                {
                    Q("#error_tip").SetValue("拆分预计到货日期不能为空", true);
                    element.SetState(Htmlayout.ElementState.STATE_FOCUS, Htmlayout.ElementState.STATE_NONE, true);
                    element.SetStyleAttr("color", "red", true);
                    isStop = true;
                    return;
                }

                decimal procedureTime = element.Field("split_procedure_time").DecimalValue;
                string purchaseNo = element.Field("purchase_no").StringValue;
                if (isSplitPurchase == 1)
                {
                    //isSplitPurchase = 1表示拆分生产单的同时拆分引用采购单
                    purchaseNo = DB.Call("setting.SysNoCfg.getSysNO", "purchase").ToString();
                    element.SetData("purchase_no", purchaseNo, true);
                }

                // Inputs collects the row's fields except those marked not_update or not_insert.
                // The lines below then override the values that the preview row must show.
                Dictionary<string, object> datas = element.Inputs("[field]:not([not_update]):not([not_insert])");
                element.SetData("is_split_purchase", isSplitPurchase, true);
                datas["split_num"] = splitNum;
                datas["split_procedure_time"] = ModelUtils.ToAmount(procedureTime);
                datas["status"] = "待生产";
                datas["purchase_no"] = purchaseNo;
                //生成生产单编号
                var producNo = (string)DB.Call("process.ext.ProcessExtSplit.getSplitNo", oldPE);
                datas["process_ext_no"] = producNo;
               
                // The template row is cloned and appended first, then filled with the values
                // collected above.
                Element newRow = Q("#new_process_ext_list_template > tr").Clone().AppendTo(Q("#new_process_ext_list"));
                newRow.Bind(datas);
                // This resets the red color left on the row by an earlier failed attempt.
                element.SetStyleAttr("color", "black", true);
            }, "#main_process_ext_list > tr:not(.header)");
            // Original rows are only locked when every row passed; otherwise they stay editable
            // for correction and the preview is cleared.
            if (isStop)
            {
                Q("#new_process_ext_list").ListViewClear();
                return;
            }
            ForEach((element) =>
            {
                element.SetState(Htmlayout.ElementState.STATE_DISABLED, Htmlayout.ElementState.STATE_NONE, true);
            }, "#main_process_ext_list > tr:not(.header)");

        }

        [EditValueChanged("[field=split_num]")]
        private void OnNumChange(Element e)
        {
            Element row = e.SelectParent("tr");
            // main_num is old_num minus split_num, for example 10 - 4 = 6, formatted by
            // ToGoodsTrimNum.
            row.Field("main_num").SetValue((row.Field("old_num").Value.ToDecimal() - row.Field("split_num").Value.ToDecimal()).ToGoodsTrimNum(), true);
        }

        [Click(".btn_sel_product_split")]
        protected void OnClickProductSplit(Element e)
        {
            // The button's parent is its cell, and the cell's parent is the row. The method stops
            // if either is missing.
            Element col = e.Parent;
            if (col == null)
            {
                return;
            }
            Element row = col.Parent;
            if (row == null)
            {
                return;
            }

            ProductProcessTimeParams param = new ProductProcessTimeParams
            {
                processExtId = row.RecId(),
                productId = row.GetData("product_id", 0)
            };
            // The dialog fills param in place, so its values are copied back only when the dialog
            // ends with 1 (save).
            if (DoModal<ProductProcessTimeWindow,
                ProductProcessTimeParams>(null, param) == 1)
            {
                // The total goes into this cell's field. The joined times go into row data, which
                // save reads as split_procedure_times.
                col.Q("[field='split_procedure_time']").SetValue(param.allProcedureTime, true);
                row.SetData("split_procedure_times", param.times, true);
            }
        }

        [Click("#btn_reset")]
        protected void OnClickReset(Element e)
        {
            // This undoes the split step: the preview is cleared and the disabled state set after
            // a successful split is removed.
            Q("#new_process_ext_list").ListViewClear();
            ForEach((element) => {
                element.SetState(Htmlayout.ElementState.STATE_NONE, Htmlayout.ElementState.STATE_DISABLED, true);
            }, "#main_process_ext_list > tr:not(.header)");

        }

        [Click(".btn_sel_product_main")]
        protected void OnClickProductMain(Element e)
        {
            Element col = e.Parent;
            if (col == null)
            {
                return;
            }
            Element row = col.Parent;
            if (row == null)
            {
                return;
            }

            ProductProcessTimeParams param = new ProductProcessTimeParams
            {
                processExtId = row.RecId(),
                productId = row.GetData("product_id", 0)
            };

            if (DoModal<ProductProcessTimeWindow,
                ProductProcessTimeParams>(null, param) == 1)
            {
                // Same as the split side, but it writes main_procedure_time and
                // main_procedure_times.
                col.Q("[field='main_procedure_time']").SetValue(param.allProcedureTime, true);
                row.SetData("main_procedure_times", param.times, true);
            }
        }


    }

    class ProductProcessTimeParams
    {
        public int productId;
        public decimal allProcedureTime;
        /// <summary>
        /// A comma-joined list of per-row estimate_time texts, filled in when the dialog is saved.
        /// </summary>
        public string times = string.Empty;
        public int processExtId;
    }

    [Window(View = "goods/bom_process/product_process_time.html",
          Title = "工序耗时",
          Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_SYSMENU,
          Width = 600,
          Height = 430)]
    class ProductProcessTimeWindow : BaseWindow<ProductProcessTimeParams>
    {
        /// <summary>
        /// Reads the same config key as ProcessExtSplitWindow: 1 labels the view by hours and 2 by
        /// days.
        /// </summary>
        private int type = LorreZo.Model.LDB.Cfg.Get("product_process_type", 1);

        protected override void OnLoad()
        {
            // Any other value leaves the button text unchanged.
            switch (type)
            {
                case 1:
                    Q("#btn_query_type").SetText("按小时展示", true);
                    break;
                case 2:
                    Q("#btn_query_type").SetText("按天数展示", true);
                    break;
            }
            Q("#process_info").Bind("process.ext.ProcessExtSplit.getSingleInfo", args.processExtId, args.productId,type);
            Q("#product_process_time").DbBind("process.ext.ProductExt.getProcessSingleDetail", args.processExtId, args.productId, type);
        }
        protected override void OnUnload()
        {

        }
        [Click("#btn_save")]
        private void OnClickSave()
        {
            List<Object> timeslist = new List<Object> { };
            // The sum skips header and deleted rows, as calculate() does, so the total saved
            // matches the total shown.
            ForEach((row) =>
            {
                decimal time = row.Field("estimate_time").DecimalValue;
                // The total is added onto allProcedureTime, which starts at 0 because each caller
                // builds a new params object.
                args.allProcedureTime += time;
                string time2 = row.Field("estimate_time").StringValue;
                timeslist.Add(time2);

            }, "#product_process_time >tr:not(.header):not([deleted])");
            // For example, rows 2 and 3.5 give times "2,3.5" and a total of 5.5.
            args.times = string.Join(",", timeslist);
            EndDialog(1);

        }
        [EditValueChanged("#product_process_time [field='estimate_time']")]
        private void OnValueChanged(Element e)
        {
            calculate();
        }

        private void calculate()
        {
            // The whole sum is recomputed from the visible rows on every edit, so deleted rows
            // drop out of the total.
            decimal allTime = 0;
            ForEach((element) => {
                allTime += element.Field("estimate_time").DecimalValue;
            }, "#product_process_time >tr:not(.header):not([deleted])");
            Q("[field='all_procedure_time']").SetValue(allTime, true);
        }


    }
}
