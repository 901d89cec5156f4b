/*
 * Dialog for splitting a pick wave into a number of parts the user chooses. OnLoad shows the order
 * count passed in the parameters. OnSave accepts a split count from 2 up to that order count, then
 * runs the database split with the pick id and closes with result 1.
 */
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    class PickOrderSplitParams
    {
        public int pickId;
        public int orderCount;
    }

    /// <summary>分拣波次拆分（Ctrl+T）</summary>
    [Window(View = "stock/stock_sales/pick_order_split.html",
        Title = "分拣波次拆分",
        Style = Style.WS_CAPTION,
        Width = 320, Height = 250)]
    class PickOrderSplit : BaseWindow<PickOrderSplitParams>
    {
        /// <summary>
        /// Copied from args in OnLoad and used as OnSave's upper bound.
        /// </summary>
        private int orderCount;

        public PickOrderSplit()
        { }

        protected override void OnLoad()
        {
            orderCount = args.orderCount;
            Q("#order_count").SetValue(orderCount);
        }

        protected override void OnUnload()
        { }

        [Click("#btn_save")]
        void OnSave()
        {
            int splitCount = Q("#split_count").IntegerValue;
            if (splitCount <= 1)
            {
                Alert("拆分数量应大于1");
                return;
            }
            // For example, with 5 orders a split count of 6 is rejected, while 5 passes.
            if (splitCount > orderCount)
            {
                Alert("拆分数量不能超过出库单总量");
                return;
            }
            DB.Call("wms.stockout.Sales.splitPickOrder", args.pickId, splitCount);
            Alert("拆分完成");
            EndDialog(1);
        }
    }
}
