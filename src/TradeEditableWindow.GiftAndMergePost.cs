/*
 * Adds two menu handlers to the trade editing window. Both act on the rows selected in #trade_list
 * and show per-order failures in ErrorListWindow, keeping that window in errorWin. The gift
 * handler expects the server list to end with an extra row, which it strips off before choosing
 * between the error list and the success dialog. The merge handler compares the failure count with
 * the selection size to decide whether to show its notice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    abstract partial class TradeEditableWindow : BaseWindow<Dictionary<string, object>>
    {

        [Command("#mnu_batch_supplement_gift")]
        void OnCommandSupplementGift()
        {
            List<int> ids = this.Q("#trade_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                this.Alert("请选择订单");
                return;
            }
            IList errorList = DB.Call("sales.TradeCheck.tradeSupplementGift", ids) as IList;
            // The last row is not a failure. It is taken off first so that only real failures are
            // counted, and its error field holds the id string given to the success dialog.
            Row tempRow = errorList[errorList.Count - 1] as Row;
            errorList.RemoveAt(errorList.Count - 1);
            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "赠品补赠失败",
                    Key = "order_id",
                    Head = new TupleList 
                    {
                        { "order_no", "单据编号" },
                        { "error", "失败原因" }
                    },
                    Rows = errorList,
                });
            }
            else
            {
                SupplementGiftParams args = new SupplementGiftParams();
                args.mode = 1;
                args.ids = tempRow["error"].ToString();
                this.DoModal<SupplementGiftWindow, SupplementGiftParams>(null, args);//补赠成功
            }
        }

        [Command("#mnu_sales_mgr_query_trade_merge_post")]
        [Click("#mnu_sales_mgr_query_trade_merge_post")]
        void OnCommandTradeMergePost()
        {
            // An empty selection is sent as is. With zero ids and zero errors the counts match, so
            // no notice is shown.
            List<int> ids = this.Q("#trade_list").SelectedRowsId();
            IList errorList = DB.Call("sales.TradeCheck.tradeMergePost", ids) as IList;
            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "赠品补赠失败",
                    Key = "order_id",
                    Head = new TupleList 
                    {
                        { "order_no", "单据编号" },
                        { "error", "失败原因" }
                    },
                    Rows = errorList,
                });
            }
            // With 5 selected and 2 failed, 2 != 5, so the notice is shown alongside the error
            // list. If all 5 failed, only the error list appears.
            if (errorList.Count != ids.Count)
            {
                this.Alert("回告合并结果任务开始，请稍后，订单日志会记录回告结果");
            }
        }
    }
}
