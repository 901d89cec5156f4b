/*
 * Edits one postage settlement order. The header form shows the order and the grid lists its
 * logistics numbers. args holds the settlement id, and 0 means no order exists yet. The first fee
 * import creates the order, stores the returned id in args, then loads the header and detail rows.
 * Save, submit and check all go through SaveSettleOrder with codes 0, 1 and 2. After every grid
 * load or page change, OnSignDetail flags each row whose weight or postage difference falls
 * outside the thresholds. When the import batch check is on in the config, a button shows how many
 * import errors there are.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/settle/logistics.html", Title = "邮资结算", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 540, Height = 320)]
    class LogisticsSettleWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            // A positive id opens an existing order. Otherwise the grid is attached with no rows,
            // waiting for the first import.
            if (args > 0) { LoadSettleOrder(); }
            else
            {
                Q("#logistics_no_list").Xcall("attach", "finance.settle.Logistics.getDetail");
                OnSignDetail();
            }

            // Defaults to false when the key is missing. The error-record button and its count
            // appear only when this is on.
            Boolean isOpen = DB.Cfg.Get("fa_open_logistic_fee_import_batch_validate", false);
            if (isOpen)
            {
                Q("#btn_stock_fail").SetStyleAttr("display", "block");
                RefreshImportErrorRecordNum();
            }
            else
            {
                Q("#btn_stock_fail").SetStyleAttr("display", "none");
            }

            this.Maximize();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<String, Object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            // "0000-00-00" means the date field is empty, so the filter is dropped rather than
            // sent.
            if (qp["start_date"].Equals("0000-00-00"))
            {
                qp.Remove("start_date");
            }
            if (qp["end_date"].Equals("0000-00-00"))
            {
                qp.Remove("end_date");
            }
            // The detail query is always limited to the current settle id in args.
            Q("#logistics_no_list").DbPageBind("finance.settle.Logistics.getDetail", args, qp);
            OnSignDetail();
        }

        [Click("#btn_stock_fail")]
        private void OnQueryInvalidGoods()
        {
             // The id is read from the header form's record, not from args. The count is refreshed
             // once the error window closes.
             this.DoModal<ImportErrorRecordWindow, int>(null, Q("#logistics_order_info").RecId());
             RefreshImportErrorRecordNum();
        }

        protected void RefreshImportErrorRecordNum()
        {
            // The stored procedure's result is cast straight to int for the counter shown on the
            // button.
            int errorRecordNum = (int)DB.Call("finance.ImportError.getImportErrorNum", Q("#logistics_order_info").RecId());
            Q("#stock_fail_num").SetValue(errorRecordNum.ToString());
        }

        [Click("#btn_refresh,#btn_first_page,#btn_next_page,#btn_prev_page,#btn_last_page")]
        void OnSignDetail()
        {
            // Sets four 0/1 data flags on each non-header row by comparing the absolute difference
            // with the thresholds in the filter bar. A threshold of 0 turns its flag off. Example:
            // weight_diff -0.3 with weight_diff_lt 0.5 gives 0.3 < 0.5, so weight_lt is 1. If
            // weight_diff_gt is also 0.5, weight_gt is 0.
            ForEach((tr) =>
            {
                decimal weightDiff = Math.Abs(tr.Field("weight_diff").DecimalValue);
                decimal weight_diff_lt = this.QP("weight_diff_lt").DecimalValue;
                if (weight_diff_lt != 0 && weightDiff < weight_diff_lt)
                {
                    tr.SetData("weight_lt", 1, false);
                }
                else
                {
                    tr.SetData("weight_lt", 0, false);
                }

                decimal weight_diff_gt = this.QP("weight_diff_gt").DecimalValue;
                if (weight_diff_gt != 0 && weightDiff > weight_diff_gt)
                {
                    tr.SetData("weight_gt", 1, false);
                }
                else
                {
                    tr.SetData("weight_gt", 0, false);
                }

                decimal postDiff = Math.Abs(tr.Field("postage_diff").DecimalValue);
                decimal post_diff_lt = this.QP("postage_diff_lt").DecimalValue;
                if (post_diff_lt != 0 && postDiff < post_diff_lt)
                {
                    tr.SetData("postage_lt", 1, false);
                }
                else
                {
                    tr.SetData("postage_lt", 0, false);
                }

                decimal post_diff_gt = this.QP("postage_diff_gt").DecimalValue;
                if (post_diff_gt != 0 && postDiff > post_diff_gt)
                {
                    tr.SetData("postage_gt", 1, false);
                }
                else
                {
                    tr.SetData("postage_gt", 0, false);
                }
            }, "#logistics_no_list > tr:not(.header)");

            // SetData is called with false, so the rows are redrawn once here rather than once per
            // flag.
            Q("#logistics_no_list").Update(true);
        }

        [Click("[import_code='logistics_fee'] button")]
        private void OnImportGoods(Element btn)
        {
            Element table = Q("#logistics_order_info");
            // 0 means no logistics type is chosen. The import needs one.
            Int32 logistics_type = table.Field("logistics_type").IntegerValue;
            if (logistics_type == 0)
            {
                Alert("请选择物流类别", false);
                return;
            }
            // Only header fields marked neither not_update nor not_insert go with the import.
            // settle_id is 0 for a new order.
            Dictionary<string, object> headParam = table.Inputs("[field]:not([not_update]):not([not_insert])");
            headParam["settle_id"] = args;
            // Import returns the settle id. 0 means the import did not go through, so nothing is
            // reloaded.
            Int32 newId = (Int32)Q("[import_code=logistics_fee]").Import(headParam);
            if (newId == 0)
            {
                return;
            }       
            // Later saves, deletes and searches all use args, so the new id must be stored before
            // LoadSettleOrder.
            args = newId;
            LoadSettleOrder();
            RefreshImportErrorRecordNum();
        }

        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            Element table = Q("#logistics_no_list");
            if (table.NoneSelectedRow())
            {
                Alert("请选择要删除的物流单号", false);
                return;
            }
            if (!Confirm("确定删除所选物流单吗?")) return;

            List<Int32> rec_ids = table.SelectedRowsId(false);

            // The server deletes by settle id and row ids. The checked rows are then removed from
            // the grid directly instead of querying again.
            DB.Call("finance.settle.Logistics.deleteLogisticsNo", args, rec_ids);
            table.FindAll("tr:checked").ForEach((tr) =>
            {
                tr.Destroy(true, true);
            });

            Element table2 = Q("#logistics_order_info");
            // The header is reloaded so its figures reflect the deleted rows.
            table2.DbBind("finance.settle.Logistics.get", args);
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            SaveSettleOrder(0);
        }
        [Click("#btn_submit")]
        private void OnClickSubmit()
        {
            SaveSettleOrder(1);
        }
        [Click("#btn_check")]
        private void OnClickCheck()
        {
            SaveSettleOrder(2);
        }

        private void LoadSettleOrder()
        {
            Element infoForm = Q("#logistics_order_info");
            infoForm.DbBind("finance.settle.Logistics.get", args); //加载结算单据
            // The logistics type is locked once an order exists.
            infoForm.Field("logistics_type").SetState(ElementState.STATE_DISABLED, 0, true);

            decimal realPostage = infoForm.Field("real_postage").DecimalValue;
            decimal importPostage = infoForm.Field("import_postage").DecimalValue;
            // Shows the imported postage when no real postage is entered yet. Example: real 0 and
            // import 125.50 sets the field to 125.50. A real postage of 80 stays as it is.
            if (realPostage == 0 && importPostage > 0)
            {
                infoForm.Field("real_postage").SetValue(importPostage, true);
            }

            // Loads the detail rows with an empty filter, so all rows for the order appear.
            Q("#logistics_no_list").DbPageBind("finance.settle.Logistics.getDetail", args, new Dictionary<String, Object>()); //填充子表数据
            OnSignDetail();
        }

        private void SaveSettleOrder(int submitType)
        {
            // args is 0 until an import has created the order, so there is nothing to save.
            if (args == 0)
            {
                Alert("请导入物流单号", false);
                return;
            }

            if (submitType != 0)
            {
                // 1 reads as submit and 2 as check. A plain save (0) asks for no confirmation.
                if (!Confirm("确定要" + (submitType == 1 ? "提交" : "审核") + "邮资结算吗?")) return;
            }

            Element header = Q("#logistics_order_info");
            if (header.Field("real_postage").DecimalValue == 0)
            {
                if (!Confirm("实际邮资为0,是否继续保存?")) return;
            }
            // Only real postage, invoice number and remark are sent. Other header values are not
            // part of the save.
            Dictionary<String, Object> headers = header.Fields(false, "real_postage", "invoice_no", "remark");
            headers["settle_id"] = args;

            DB.Call("finance.settle.Logistics.save", headers, submitType);
            // Closes the dialog with 1 after every save type, including a plain save.
            EndDialog(1);
        }
    }
}
