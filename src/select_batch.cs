/*
 * Dialog for choosing the batch and expiry of a goods spec. The caller fills the warehouse, spec,
 * defect and order fields of the params, and the window writes BatchNo, BatchId and ExpireDate
 * back into them. On load the batch table is bound to a paged query for the order and spec. A
 * double-clicked row, the cancel button or the separate stock batch window then sets those results
 * and closes the dialog with 1.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    class BatchIdSelectParams
    {
        public int WarehouseId;
        public int SpecId;
        public string SpecNo;
        public bool Defect;
        public int TradeOrderId;
        public String BatchNo;
        public int BatchId;
        public string ExpireDate;

    }

    [Window(View = "stock/common/select_batch.html", Title = "选择有效期和批次", Width = 800, Height = 600, Style = Style.WS_OVERLAPPED)]
    class BatchIdSelectWindow : BaseWindow<BatchIdSelectParams>
    {
        public BatchIdSelectWindow()
        {
        }

        protected override void OnLoad()
        {
            OnAppendBatchList();
        }

        private void OnAppendBatchList()
        {
            // The query receives only the trade order and spec ids; the warehouse, spec number and
            // defect flag go only to the stock batch window.
            var dynParams = new Dictionary<string, object>()
            {
                {"trade_order_id", args.TradeOrderId},
                {"spec_id", args.SpecId}
            };

            Q("#batch_list").DbPageBind("wms.stockin.SmartRefund.getBatch", dynParams);
        }
        [DblClickTR("#batch_list")]
        void OnSave()
        {
            var dom = Q("#batch_list>tr:checked");
            args.BatchNo = dom.Field("batch_no").StringValue;
            string d = dom.Field("expire_date").StringValue;
            if (d != string.Empty)
            {
                // Keeps the first ten characters, the date part of the expiry value.
                args.ExpireDate = d.Substring(0, 10);
            }
            else
            {
                args.ExpireDate = d;
            }

            // Falls back to 0 when the row carries no batch_id.
            args.BatchId = dom.GetData("batch_id", 0);

            EndDialog(1);
        }

        [Click("#btn_cancel")]
        void OnClickNoBatch()
        {
            // Cancel still ends with 1 but clears the results, so callers see an empty batch
            // number and BatchId 0.
            args.BatchNo = String.Empty;
            args.BatchId = 0;
            args.ExpireDate = string.Empty;
            EndDialog(1);
        }
        [Click("#select_batch")]
        void OnClickSelectBatch()
        {
            var filter = new StockBatchSelectParams()
            {
                WarehouseId = args.WarehouseId,
                OtherBatch = false,
                SpecNo = args.SpecNo,
                Defect = args.Defect
            };

            // Results are copied only when that window returns IDOK; otherwise this dialog stays
            // open.
            if (this.DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, filter) == IDOK)
            {
                args.BatchNo = filter.BatchNO;
                args.BatchId = filter.BatchId;
                args.ExpireDate = filter.ExpireDate;
                EndDialog(1);
            }
        }

     
    }


}
