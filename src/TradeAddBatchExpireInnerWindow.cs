/*
 * Assigns a batch and expiry date to the goods of the trades in args.TradeIdList, drawing on inner
 * stock. The #type select decides which query fills #spec_list and which procedure the save calls;
 * its value is kept in type across load, type change and save. Selecting a goods row, or pressing
 * search, binds #batch_list from the filter bar, args.WarehouseId and the row's spec_id.
 * Double-clicking a batch copies its number, id and expiry date into the selected goods row and
 * marks that row changed. Save sends only rows that are marked changed and not deleted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

using static LorreZo.Control.ControlUtils;

namespace LorreZo.Control
{
    [Window(View = "sales/trade_check/trade_add_batch_expire_inner.html",
   Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU,
   Width = 1200, Height = 700, Title = "指定批次有效期")]
    class TradeAddBatchExpireInnerWindow : BaseWindow<TradeAddBatchExpireParams>
    {
        /// <summary>
        /// Holds the failure list window opened by the last save that returned failures.
        /// </summary>
        ErrorListWindow errorWin;
        private int type = 0; //类型；0:统计 1：捡货 2：捡货订单
        #region life cycle

        protected override void OnUnload()
        {
        }

        protected override void OnLoad()
        {
            // Any value other than 0 or 1 falls to the default branch, which uses the
            // per-trade-order query.
            type = Q("#type").IntegerValue;
            switch (type)
            {
                case 0:
                    Q("#spec_list").DbBind("sales.TradeCheck.queryTotalSpecBatchExpire", args.TradeIdList);
                    break;
                case 1:
                    Q("#spec_list").DbBind("sales.TradeCheck.queryTradeSpecBatchExpire", args.TradeIdList);
                    break;
                default:
                    Q("#spec_list").DbBind("sales.TradeCheck.queryTradeOrderSpecBatchExpire", args.TradeIdList);
                    break;
            }
            //批次列表
            Q("#batch_list").Xcall("attach", "sales.TradeCheck.queryBatchExpireInnerStock");
        }
        [ClickTR("#batch_list > tr")]
    private void OnClickBatchTr(Element e)
        {
            // Both lists are read through :checked:not([hidden]), so a checked row that is hidden
            // counts as no selection.
            Element batchTr = Q("#batch_list > tr:checked:not([hidden])");
            if (batchTr == null)
                return;
            // This handler only validates. A missing batch returns silently, while a missing goods
            // row shows an alert.
            Element row = Q("#spec_list > tr:checked:not([hidden])");
            if (row == null)
            {
                Alert("选择货品无效，请重新选择!", false);
                return;
            }
        }
        [DblClickTR("#batch_list > tr")]
        private void OnDbClickBatchTr(Element e)
        {
            Element batchTr = Q("#batch_list > tr:checked:not([hidden])");
            if (batchTr == null)
            {
                Alert("选择批次有效期无效，请重新选择!", false);
                return;
            }
            Element row = Q("#spec_list > tr:checked:not([hidden])");
            if (row == null)
            {
                Alert("选择货品无效，请重新选择!", false);
                return;
            }
            if(row != null)
            {
                // batch_id falls back to 0. The changed attribute is what OnClickSave filters on,
                // so without it the assignment would not be saved.
                var batchNo = batchTr.Field("batch_no").StringValue;
                var batchId = batchTr.GetData("batch_id", 0).ToInteger();
                row.Field("batch_no").SetValue(batchNo);
                row.SetData("batch_id", batchId);
                var expireDate = batchTr.Field("expire_date").StringValue;
                row.Field("expire_date").SetValue(expireDate);
                row.SetAttr("changed");
            }
        }
        [SelectChanged("#type")]
        private void OnTypeChange(Element e)
        {
            // If the user cancels, nothing is reloaded and type keeps its earlier value.
            if (!Confirm("修改统计方式将清空之前选择的批次有效期"))
                return;
            type = Q("#type").IntegerValue;
            switch (type)
            {
                case 0:
                    Q("#spec_list").DbBind("sales.TradeCheck.queryTotalSpecBatchExpire", args.TradeIdList);
                    break;
                case 1:
                    Q("#spec_list").DbBind("sales.TradeCheck.queryTradeSpecBatchExpire", args.TradeIdList);
                    break;
                default:
                    Q("#spec_list").DbBind("sales.TradeCheck.queryTradeOrderSpecBatchExpire", args.TradeIdList);
                    break;
            }
            // The batch list is cleared because it belonged to a goods row from the previous
            // binding.
            Q("#batch_list").ListViewClear();
        }

        [Click("#btn_delete")]
        [DblClickTR("#spec_list > tr")]
        private void OnDbClickSpecTr(Element e)
        {
            Element row = Q("#spec_list > tr:checked:not([hidden])");
            if (row == null)
            {
                Alert("选择货品无效，请重新选择!", false);
                return;
            }
            var batchNo = row.Field("batch_no").StringValue;
            var expireDate = row.Field("expire_date").StringValue;
            if(string.IsNullOrEmpty(batchNo) && string.IsNullOrEmpty(expireDate))
            {
                return;
            }
            if (!Confirm("删除批次有效期？"))
                return;
            row.Field("batch_no").SetValue(string.Empty);
            row.SetData("batch_id", 0);
            row.Field("expire_date").SetValue(string.Empty);
            row.SetAttr("changed");
        }

        /// <summary>
        /// Also bound to #btn_search, so a search reruns the batch query for the selected goods row
        /// with the current filter-bar values.
        /// </summary>
        [ClickTR("#spec_list > tr")]
        [Click("#btn_search")]
        private void OnClickSpecTr(Element e)
        {
            Element row = Q("#spec_list > tr:checked:not([hidden])");
            if (row == null)
            {
                Alert("选择货品无效，请重新选择!", false);
                return;
            }
            // spec_id falls back to 0 when the row has no such data.
            int specId = row.GetData("spec_id", 0);
            //批次列表
            var cond = Q(".flat_bar").ToQueryParam();
            cond["warehouse_id"] = args.WarehouseId;
            cond["spec_id"] = specId;
            Q("#batch_list").DbBind("sales.TradeCheck.queryBatchExpireInnerStock", cond);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            var specParams = new List<Dictionary<string, object>>();
            Q("#spec_list").ForEach((element => {
                // Each changed row contributes its [field] inputs, except those flagged not_update
                // or not_insert. It also adds spec_id, batch_id, trade_id and rec_id from its
                // data, each 0 when absent.
                var specParam = element.Inputs("[field]:not([not_update]):not([not_insert])");
                specParam.Add("spec_id", element.GetData("spec_id", 0));
                specParam.Add("batch_id", element.GetData("batch_id", 0));
                specParam.Add("trade_id", element.GetData("trade_id", 0));
                specParam.Add("rec_id", element.GetData("rec_id", 0));
                specParams.Add(specParam);
            }), "tr:not([deleted])[changed]");
            if (specParams.Count <= 0)
            {
                Alert("没有设置批次有效期的货品");
                return;
            }
            // When failures come back, the error list opens and this dialog stays open; otherwise
            // the dialog closes with result 1.
            using (DB.Protect(true, 180000))
            {
                IList failInfos = null;
                switch (type)
                {
                    case 0:
                        // Mode 0 also passes the trade id list. Mode 1 sends the rows alone, and
                        // any other mode adds a true flag to the same procedure.
                        failInfos = (IList)DB.Call("sales.TradeCheck.setBatchExpireDateInner", specParams, args.TradeIdList);
                        break;
                    case 1:
                        failInfos = (IList)DB.Call("sales.TradeCheck.setTradeBatchExpireDateInner", specParams);
                        break;
                    default:
                        failInfos = (IList)DB.Call("sales.TradeCheck.setTradeBatchExpireDateInner", specParams, true);
                        break;
                }
                if (failInfos != null && failInfos.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, failInfos, "设置批次失败原因", "订单编号", "错误原因");
                    return;
                }
            }
            EndDialog(1);
        }
        #endregion
    }
}
