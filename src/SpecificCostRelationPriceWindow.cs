/*
 * Links batch costs to one specific-cost record, whose id is the window argument. Rows are loaded
 * by that id, and on save only rows with a positive relation_num are sent. A configuration switch
 * chooses between one save call and several calls, each with a batch whose relation_num adds up to
 * at most 5000, each run under DB.Protect. The dialog closes with 1 only when no call returns
 * errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
        View = "finance/cost/specific_cost_relation_price.html",
        Title = "关联批次成本",
        Width = 1200,
        Height = 580,
        Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_MINIMIZEBOX
    )]
    internal class SpecificCostRelationPriceWindow : BaseWindow<int>
    {

        protected override void OnLoad()
        {
            // Hides the rec_id column header; rows still carry rec_id for saving.
            Q("[hf='rec_id']").SetStyleAttr("display", "none");
            Q("#specific_cost_list").DbBind("finance.SpecificCost.queryRelationPrice", args);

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
                Dictionary<string, object> split = element.Fields(false, "rec_id", "relation_num", "num");

                // Rows with zero or negative relation_num are dropped, and if none remain the save
                // stops with a notice.
                int relation_num = split["relation_num"].ToInteger();
                if (relation_num > 0)
                {
                    specificCostList.Add(split);
                }
            }, "tr:not([deleted]):not(.header)"
            );
            if (specificCostList.Count <= 0)
            {
                Alert("不存在关联数量大于0的记录", false, "旺店通ERP旗舰版");
                return;
            }
            // Off by default; when on, the rows are packed into batches as below.
            if (DB.Cfg.Get("save_relation_price_spilt", false))
            {
                //拆分保存，每次关联数量上限5000，如果超上限，再按剩余量拆分，分别保存

                var result = new List<List<Dictionary<string, object>>>();
                var batchRows = new List<Dictionary<string, object>>();
                var batchRow = new Dictionary<string, object>();
                int batchSum = 0;

                foreach (var group in specificCostList)
                {
                    int relation_num = group["relation_num"].ToInteger();
                    int num = group["num"].ToInteger();
                    // A row above 5000 first yields single-row batches of exactly 5000 until 5000
                    // or less remains. For relation_num 12000 and num 12000 this makes two batches
                    // carrying num 12000 and 7000. It leaves 2000 with num 2000 for packing.
                    if (relation_num > 5000)
                    {
                        while (relation_num > 5000)
                        {
                            relation_num -= 5000;
                            batchRow = new Dictionary<string, object>();
                            batchRow.Add("rec_id", group["rec_id"]);
                            batchRow.Add("relation_num", 5000);
                            // num is the amount left before this piece is taken off, and it is
                            // clamped at 0 afterwards.
                            batchRow.Add("num", num);
                            num -= 5000;
                            if (num < 0) num = 0;
                            var singleBatch = new List<Dictionary<string, object>>();
                            singleBatch.Add(batchRow);
                            result.Add(singleBatch);
                        }
                    }
                    if (relation_num > 0)
                    {
                        // When the remainder would push the open batch over 5000, the batch is
                        // topped up to exactly 5000 and closed. The rest of the row starts a new
                        // batch. For example, with batchSum 4000 and 2000 left, 1000 closes the
                        // batch and 1000 opens the next.
                        if (relation_num + batchSum > 5000)
                        {
                            int fillNum = 5000 - batchSum;
                            relation_num -= fillNum;
                            batchRow = new Dictionary<string, object>();
                            batchRow.Add("rec_id", group["rec_id"]);
                            batchRow.Add("relation_num", fillNum);
                            batchRow.Add("num", num);
                            batchRows.Add(batchRow);
                            num -= fillNum;
                            if (num < 0) num = 0;
                            result.Add(batchRows);

                            batchSum = 0;
                            batchRows = new List<Dictionary<string, object>>();

                            batchRow = new Dictionary<string, object>();
                            batchRow.Add("rec_id", group["rec_id"]);
                            batchRow.Add("relation_num", relation_num);
                            batchRow.Add("num", num);
                            batchRows.Add(batchRow);
                            batchSum = relation_num;
                            continue;
                        }
                        // When it fits, the remainder joins the open batch and raises the batch
                        // sum.
                        batchRow = new Dictionary<string, object>();
                        batchRow.Add("rec_id", group["rec_id"]);
                        batchRow.Add("relation_num", relation_num);
                        batchRow.Add("num", num);
                        batchRows.Add(batchRow);
                        batchSum += relation_num;
                    }
                }
                // The open batch is added last, after every row has been packed.
                result.Add(batchRows);
                var hasError = false;
                // Each batch is saved by its own call. An error shows its list, and the loop still
                // goes on to the next batch.
                foreach (var item in result)
                {
                    IList errors;
                    using (DB.Protect(true, 300000))
                    {
                        errors = (IList)DB.Call("finance.SpecificCost.saveRelationPrice", args, item);
                    }
                    if (errors != null && errors.Count > 0)
                    {
                        hasError = true;
                        var param = new ErrorListParams()
                        {
                            Title = "错误列表",
                            Key = "order_id",
                            Head = new TupleList { { "error", "错误原因" } },
                            Rows = errors,
                        };
                        this.DoModal<ErrorListWindow, ErrorListParams>(null, param, null);
                    }
                }
                // Closes only when no batch reported errors.
                if (!hasError)
                {
                    EndDialog(1);
                }
            }
            else
            {
                IList errors;
                using (DB.Protect(true, 300000))
                {
                    // Without splitting, all rows go in one call under the same protection.
                    errors = (IList)DB.Call("finance.SpecificCost.saveRelationPrice", args, specificCostList);
                }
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
        }

    }
}
