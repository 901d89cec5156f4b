/*
 * Assigns a batch and expiry date to the goods of the trades in args.TradeIdList, with a third
 * list showing matching orders. The #type select picks the #spec_list query and the save
 * procedure, and type keeps that choice. Selecting a goods row binds #batch_list by warehouse and
 * spec_id. Clicking a batch binds #order_list by warehouse, spec, batch id and expiry date.
 * Double-clicking a batch copies it into the selected goods row and marks that row changed. Save
 * sends the changed, non-deleted rows and then either shows failures or closes with result 1.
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
    [Window(View = "sales/trade_check/trade_add_batch_expire.html",
   Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU,
   Width = 1200, Height = 700, Title = "指定批次有效期")]
    class TradeAddBatchExpireWindow : BaseWindow<TradeAddBatchExpireParams>
    {
        /// <summary>
        /// Holds the failure list window opened by the last save that returned failures.
        /// </summary>
        ErrorListWindow errorWin;
        private int type = 0; //类型；0:统计 1：捡货 2：捡货订单
        #region life cycle

        protected override void OnUnload()
        {
            // Closing this dialog also ends a failure list that is still open from a save.
            if (errorWin != null)
                errorWin.EndDialog(1);
        }

        protected override void OnLoad()
        {
            // Values other than 0 and 1 all use the per-trade-order query.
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
            Q("#batch_list").Xcall("attach", "sales.TradeCheck.queryBatchExpireStock");
            //订单列表
            Q("#order_list").Xcall("attach", "sales.TradeCheck.queryBatchExpireOrder");
        }
        [SelectChanged("#type")]
        private void OnTypeChange(Element e)
        {
            // If the user cancels, nothing is reloaded and type keeps its earlier value.
            if(!Confirm("修改统计方式将清空之前选择的批次有效期"))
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
            // Both dependent lists are cleared because they came from a goods row of the previous
            // binding.
            Q("#batch_list").ListViewClear();
            Q("#order_list").ListViewClear();
        }
        [ClickTR("#batch_list > tr")]
        private void OnClickBatchTr(Element e)
        {
            Element batchTr = Q("#batch_list > tr:checked:not([hidden])");
            if (batchTr == null)
                return;
            Element row = Q("#spec_list > tr:checked:not([hidden])");
            if (row == null)
            {
                Alert("选择货品无效，请重新选择!", false);
                return;
            }
            // batch_id defaults to 0 when missing. The expiry date is passed alongside it, so
            // orders are looked up by both.
            int batchId = batchTr.GetData("batch_id", 0).ToInteger();
            var expireDate = batchTr.Field("expire_date").StringValue;
            int specId = row.GetData("spec_id", 0);
            //订单列表
            Q("#order_list").DbBind("sales.TradeCheck.queryBatchExpireOrder", args.WarehouseId, specId, batchId, expireDate);
            // specNum is taken from the num field of the order-list footer when a footer exists,
            // and stays 0 otherwise.
            var specNum = 0;
            var tfoot = Q("#order_list>tfoot");
            if(tfoot != null)
            {
                specNum = Q("#order_list>tfoot").Field("num").IntegerValue;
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
                // The batch values are copied into the goods row. The changed attribute is what
                // makes OnClickSave pick the row up.
                var batchNo = batchTr.Field("batch_no").StringValue;
                var batchId = batchTr.GetData("batch_id", 0).ToInteger();
                row.Field("batch_no").SetValue(batchNo);
                row.SetData("batch_id", batchId);
                var expireDate = batchTr.Field("expire_date").StringValue;
                row.Field("expire_date").SetValue(expireDate);
                row.SetAttr("changed");
            }
        }

        [Click("#btn_delete")]
        [DblClickTR("#spec_list > tr")]
        private void OnDbClickSpecTr(Element e)
        {
            // A row whose batch number and expiry date are both empty returns without a prompt.
            // After confirmation the row is cleared, batch_id is set to 0 and the row is marked
            // changed, so the cleared values are saved.
            Element row = Q("#spec_list > tr:checked:not([hidden])");
            if (row == null)
            {
                Alert("选择货品无效，请重新选择!", false);
                return;
            }
            var batchNo = row.Field("batch_no").StringValue;
            var expireDate = row.Field("expire_date").StringValue;
            if (string.IsNullOrEmpty(batchNo) && string.IsNullOrEmpty(expireDate))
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

        [ClickTR("#spec_list > tr")]
        private void OnClickSpecTr(Element e)
        {
            Element row = Q("#spec_list > tr:checked:not([hidden])");
            if (row == null)
            {
                Alert("选择货品无效，请重新选择!", false);
                return;
            }
            int specId = row.GetData("spec_id", 0);
            //批次列表
            Q("#batch_list").DbBind("sales.TradeCheck.queryBatchExpireStock", args.WarehouseId, specId);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            var specParams = new List<Dictionary<string, object>>();
            Q("#spec_list").ForEach((element => {
                // Each changed row sends its [field] inputs, except those flagged not_update or
                // not_insert, plus spec_id, batch_id, trade_id and rec_id from its data, each 0
                // when absent.
                var specParam = element.Inputs("[field]:not([not_update]):not([not_insert])");
                specParam.Add("spec_id", element.GetData("spec_id", 0));
                specParam.Add("batch_id", element.GetData("batch_id", 0));
                specParam.Add("trade_id", element.GetData("trade_id", 0));
                specParam.Add("rec_id", element.GetData("rec_id", 0));
                specParams.Add(specParam);
            }), "tr:not([deleted])[changed]");
            if(specParams.Count <= 0)
            {
                Alert("没有设置批次有效期的货品");
                return;
            }
            // The calls run under DB.Protect. When failures come back, the error list opens and
            // the dialog stays open for another try.
            using (DB.Protect(true, 180000))
            {
                IList failInfos = null;
                switch (type)
                {
                    case 0:
                        // Mode 0 also passes the trade id list. Mode 1 sends the rows only, and
                        // other modes add a true flag to the same procedure.
                        failInfos = (IList)DB.Call("sales.TradeCheck.setBatchExpireDate", specParams, args.TradeIdList);
                        break;
                    case 1:
                        failInfos = (IList)DB.Call("sales.TradeCheck.setTradeBatchExpireDate", specParams);
                        break;
                    default:
                        failInfos = (IList)DB.Call("sales.TradeCheck.setTradeBatchExpireDate", specParams, true);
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
