/*
 * Holds small data classes and two dialogs for stockout sorting. The unsorted summary window binds
 * per-goods quantities for a pick into a grid. The mark window lets the user step a sorted
 * quantity between zero and the amount passed in, and returns the confirmed number through args.
 * StockoutSchedule is filled only through its constructor, which copies each argument into the
 * matching field.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web;

using fastJSON;
using Htmlayout;

using LorreZo.Model;
using LorreZo.Control;
using CommonUtil;

namespace LorreZo.Control
{
    class OrderSpec
    {
        public int index;
        public Dictionary<int, decimal> specNumMap;
    }

    class OrderFlag
    {
        public int stockoutId;
        public int flag;
        public int consignStatus;
        public int invoiceType;
        public bool canceled;
        public bool blocked;
        public bool consigned;
    }

    class NumInfo
    {
        public decimal firstNum;
        public decimal secondNum;
    }

    class StockoutSchedule
    {
        public int stockoutId;
        public decimal countNumDiff;
        public decimal currentSpecNum;
        public int sortSequence;

        public StockoutSchedule(int stockoutId, decimal countNumDiff, decimal currentSpecNum, int sortSequence)
        {
            this.stockoutId = stockoutId;
            this.countNumDiff = countNumDiff;
            this.currentSpecNum = currentSpecNum;
            this.sortSequence = sortSequence;
        }
    }

    class StockSalesUnSortParams
    {
        /// <summary>
        /// With these defaults an args object that sets nothing is valid: pickId is 0 and
        /// goodsNumList is empty, and for an empty list OnLoad binds nothing.
        /// </summary>
        public int pickId = 0;
        public List<Dictionary<string, object>> goodsNumList = new List<Dictionary<string, object>>();
    }

    // 销售出库单-未分拣汇总
    [Htmlayout.Window(View = "stock/stock_sales/stock_sales_unsort.html", Title = "未分拣汇总", Width = 960, Height = 640, Style = Style.WS_OVERLAPPED)]
    class StockSalesUnSortWindow : BaseWindow<StockSalesUnSortParams>
    {
        protected override void OnLoad()
        {
            if (args.goodsNumList.Count > 0)
            {
                try
                {
                    // If binding throws, the error message is shown and the dialog closes at once
                    // with result 1.
                    Q("#unsort_goods_list").DbBind("wms.stockout.Sales.getUnsortGoodsInfo", args.goodsNumList, args.pickId);
                }
                catch (Exception e)
                {
                    Alert(e.Message);
                    EndDialog(1);
                }
            }
        }
    }

    class StockSalesMarkLackParams
    {
        /// <summary>
        /// On entry this is the upper limit for the count; after a confirm it holds the chosen
        /// count instead.
        /// </summary>
        public decimal sortCount;
        public int basketsSeq = 1;
    }

    //销售出库单-标记已分货数量
    [Htmlayout.Window(View = "stock/stock_sales/stock_sales_mark_lack.html", Width = 368, Height = 230, Title = "标记已分货数量",
          Style = Style.WS_DLGFRAME)]
    class StockSalesMarkLackWindow : BaseWindow<StockSalesMarkLackParams>
    {
        protected override void OnLoad()
        {
            Q("#sort_count").SetValue(args.sortCount.ToInteger());
            Q("#baskets_seq").SetValue(args.basketsSeq);
        }

        [Htmlayout.MouseClick("#minus")]
        void OnMinusCount()
        {
            var sortCount = Q("#sort_count").GetValue().ToInteger();
            // Stops at zero, so the minus button never takes the count below zero.
            if (sortCount <= 0)  return;

            sortCount--;
            Q("#sort_count").SetValue(sortCount);
        }

        [Htmlayout.MouseClick("#plus")]
        void OnPlusCount()
        {
            var sortCount = Q("#sort_count").GetValue().ToInteger();
            // Capped at the value passed in: with args.sortCount 5, plus does nothing once the box
            // shows 5.
            if (sortCount >= args.sortCount) return;

            sortCount++;
            Q("#sort_count").SetValue(sortCount);
        }

        [Htmlayout.Click("#btn_confirm")]
        void OnConfirmMark()
        {
            var sortCount = Q("#sort_count").GetValue().ToInteger();
            // A value outside 0 to args.sortCount is refused with an alert and the dialog stays
            // open; otherwise it overwrites args.sortCount and the dialog returns 1, so 5 lowered
            // to 3 comes back as 3.
            if (sortCount < 0 || sortCount > args.sortCount)
            {
                Alert("分货数量超过限制");
                return;
            }

            args.sortCount = sortCount;
            EndDialog(1);
        }
    }
}
