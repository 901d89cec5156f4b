/*
 * Asks how much of an order line to split off. The caller passes the order id and the current
 * quantity. Only a quantity strictly between 0 and that quantity is sent to
 * sales_trade_order_divide. Any other entry keeps the dialog open with an alert.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Inputs for the split dialog: the order id and its current quantity.
    /// </summary>
    class TradeOrderDivideParams
    {
        public int OrderId;
        public decimal Num;
    }


    //拆分数量窗口
    [Window(View = "sales/trade_check/trade_order_divide.html", Title = "拆分数量", Style = Style.WS_POPUP | Style.WS_THICKFRAME, Width = 300, Height = 200)]
    class TradeOrderDivideWindow : BaseWindow<TradeOrderDivideParams>
    {
        protected override void OnLoad()
        {
        }
        /// <summary>
        /// 拆分保存
        /// </summary>
        [Click("#btn_ok")]
        void OnSave()
        {
            var num = Q("#num").DecimalValue;
            if (num <= 0)
            {
                Alert("拆分数量必须大于0！", false, Global.Title);
            }
            else if(num>=args.Num)
            {
                Alert("拆分数量必须小于子单中实发数量！", false, Global.Title);
            }
            else
            {
                // For example, with Num 5 an entry of 2 reaches here. The rows the call returns
                // are not used.
                DB.Rows("sales_trade_order_divide",args.OrderId,num);
                EndDialog(IDOK);
            }
        }

    }
}
