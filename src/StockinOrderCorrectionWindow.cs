/*
 * Runs a dialog for correcting the production date, expiry date and batch of a stock-in order's
 * detail rows. OnLoad reads the date mode and the order and warehouse ids from args, then loads
 * the rows. The date handlers fill one date from the other using each row's validity days or
 * months, and the batch handler fills a batch from a picker; each marks its row changed. Save
 * sends only changed rows to a check call and closes with IDOK only when the check returns no
 * errors.
 */
using System;
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 入库纠错
    /// </summary>
    [Window(View = "stock/stock_in/stockin_order_correction.html", Title = "入库纠错", Width = 960, Height = 600)]
    class StockinOrderCorrectionWindow : BaseWindow<Dictionary<string,object>>
    {
        private int stockinId;
        private int warehouseId;

        /// <summary>
        /// 时间类型
        /// </summary>
        protected int dateType;
        /// <summary>
        /// 错误窗口
        /// </summary>
        protected ErrorListWindow errorWin;
        /// <summary>
        /// 入库单详情列表
        /// </summary>
        [Bind("#stockin_order_detail_list")]
        private Element detailList;
        
        protected override void OnLoad()
        {
            // dateType decides which date field fills in the other.
            this.dateType = DB.Cfg.Get("stockin_date_type",0).ToInteger();
            this.stockinId = (int)args["stockin_id"];
            this.warehouseId = args["warehouse_id"].ToInteger();

            // Each row carries validity_type and validity_days data, which the date handlers read.
            detailList.DbBind("wms.stockin.Base.queryStockInDetail", stockinId);
        }
        /// <summary>
        /// 保存
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Only changed, not-deleted rows are sent, so Save with no edits stops at the alert
            // below.
            List<Dictionary<string, object>> paramList = detailList.Fields("tr[changed]:not([deleted]):not(.header)", "rec_id", "production_date", "expire_date", "batch_id");
            if (paramList == null || paramList.Count == 0)
            {
                Alert("没有要纠错的入库单明细");
                return;
            }
            // Any returned errors are listed by merchant code in an error window and the dialog
            // stays open; an empty result closes it with OK.
            IList<object> errorList = (IList<object>)DB.Call("wms.stockin.Base.checkStockinCorrection", stockinId, paramList);
            if (errorList != null && errorList.Count > 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "错误列表",
                    Key = "id",
                    Head = new TupleList{
                        { "no", "商家编码" },
                        { "error","错误原因"}
                    },
                    Rows = errorList
                });
            }
            else
            {
                EndDialog(IDOK);
            }

        }

        /// <summary>
        /// 更改生产日期
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[field='production_date']")]
        protected void OnProductChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            // Any value of the changed attribute works, since rows are selected by whether it is
            // present.
            tr.SetAttr("changed", string.Empty);

            // Empty or unparsable text, such as a cleared date field, leaves the expiry as it is.
            DateTime pro_date;
            if (!DateTime.TryParse(e.Field("production_date").StringValue, out pro_date))
            {
                return;
            }
            // Expiry is filled only in production-date mode and only when validity_days is
            // non-zero. Day-based validity adds days; any other type treats the number as months,
            // so 12 puts expiry a year later.
            int validityType = tr.GetData("validity_type", 0);
            //通过生产日期设置到期日期
            if (this.dateType == (int)DateType.ProductionDate)
            {
                int days = tr.GetData("validity_days", 0);
                if (days == 0)
                {
                    return;
                }
                DateTime date = new DateTime();
                //天算
                if (validityType == (int)ValidityType.Days)
                {
                    date = pro_date.Add(TimeSpan.FromDays(days));
                }
                else
                {
                    date = pro_date.AddMonths(days);
                    date = TimeZone.CurrentTimeZone.ToLocalTime(date);
                }

                tr.Q("[field='expire_date']").SetValue(date);
            }

        }
        
        /// <summary>
        /// 取月最后一天
        /// </summary>
        public DateTime LastDayOfMonth(DateTime datetime)
        {
            //本月天数
            return datetime.AddDays(1 - datetime.Day).AddMonths(1).AddDays(-1);
        }

        /// <summary>
        /// 更改过期时间
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[field='expire_date']")]
        protected void OnExpireChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            tr.SetAttr("changed", string.Empty);

            int validityType = tr.GetData("validity_type", 0);
            DateTime expireDate;
            if (!DateTime.TryParse(e.Field("expire_date").StringValue, out expireDate))
            {
                return;
            }
            //通过失效日期修改生产日期如果是效期类型是生产
            if (this.dateType == (int)DateType.Expired)
            {
                int days = tr.GetData("validity_days", 0);
                if (days == 0)
                {
                    return;
                }
                DateTime date = new DateTime();
                if (validityType == (int)ValidityType.Days)
                {
                    // For day-based validity, the production date is the expiry minus the days.
                    // For example, a validity of 30 days puts it 30 days earlier.
                    date = expireDate.Subtract(TimeSpan.FromDays(days));
                }
                else
                {
                    date = expireDate.AddMonths(-days);
                    date = TimeZone.CurrentTimeZone.ToLocalTime(date);
                }
                tr.Q("[field='production_date']").SetValue(date);
            }
        }

        /// <summary>
        /// 选择批次
        /// </summary>
        /// <param name="e"></param>
        [Click(".btn_sel_batch")]
        protected void OnClickBatchSelect(Element e)
        {
            
            Element parentDiv = e.Parent;
            if (parentDiv == null)
                return;
            // The button sits in a div inside the cell, so the row is found by walking up to the tr.
            Element tr = e.SelectParent("tr");
            if (tr == null)
                return;
            // The picker is limited to this row's spec number and the order's warehouse, with
            // other batches excluded.
            string specNo = tr.Field("spec_no").StringValue;

            StockBatchSelectParams args = new StockBatchSelectParams
            {
                WarehouseId = warehouseId,
                OtherBatch = false,
                SpecNo = specNo
            };
            int ret = this.DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, args);
            // The chosen batch number is shown in the cell's div and its id kept as row data; the
            // row is then marked changed so Save includes it.
            if (ret == IDOK)
            {
                // 选择批次
                parentDiv.Q("[field='batch_no']").SetValue(args.BatchNO);
                tr.SetData("batch_id", args.BatchId);
                tr.SetAttr("changed", "1");
            }
        }

        /// <summary>
        /// 取消
        /// </summary>
        [Click("#btn_cancel")]
        private void OnClickCancel()
        {
            EndDialog(IDCANCEL);
        }

    }


}
