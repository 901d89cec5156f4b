namespace LorreZo.Control
{
    public class PaymentOrderParams
    {
        public int OrderId = 0;
        /// <summary>
        /// 1 means payable and 2 means receivable; the default is payable.
        /// </summary>
        public int Type = 1;//默认为1 应付单 2 类型为应收单
    }
}
