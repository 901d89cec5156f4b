/*
 * Integer codes for the invoice states, in steps of ten from editing (10) to issued (60), with
 * cancelled below them at 5.
 */
namespace LorreZo.Model{
    public static class InvoiceStatus
    {
        public const int STATUS_CANCEL = 5;                  //已取消
        public const int STATUS_EDIT = 10;                   //编辑中
        public const int STATUS_WAIT_CHECK = 20;             //等待审核
        public const int STATUS_OBTAIN_FLOWNO = 30;          //获取流水单号
        /// <summary>
        /// Failure codes sit five above the step they fail: fetching the flow number is 30 and its
        /// failure is 35.
        /// </summary>
        public const int STATUS_OBTAIN_FLOWNO_FAIL = 35;     //获取流水单号失败
        public const int STATUS_WAIT_TICKET = 40;            //等待开票
        public const int STATUS_TICKET_FAIL = 45;            //开票失败
        public const int STATUS_WAIT_OBTAIN_RESULT = 50;     //等待获取开票结果
        public const int STATUS_FAIL = 55;                   //开票异常
        public const int STATUS_SUCCESS = 60;                //已开票           
    }
}
