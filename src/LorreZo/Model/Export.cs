/*
 * Integer codes for database and network errors, order kinds, invoice providers, invoice states,
 * kinds and types, and logistics service and log types. The error enum mixes explicit values with
 * implicit ones, and every member without a value is one more than the member above it, so
 * inserting or moving a member renumbers those after it up to the next explicit value.
 */
namespace LorreZo.Model
{
    //----------------------------------------------------------------------------------------------------------
    // Import error codes from wpc_types.h

    public enum DbErrorCode : int
    {
        /// <summary>
        /// Zero is the success code and also default(DbErrorCode).
        /// </summary>
        DBE_NO_ERROR = 0,
        DBE_DRIVER_NOT_FOUND = 1,
        /// <summary>
        /// Counting up from 1 gives 2 through 8 for these members; 9 goes unused before
        /// DBE_INVALID_PWD resets to 10.
        /// </summary>
        DBE_INVALID_DRIVER,
        DBE_INVALID_CONNECT_PARAMS,
        DBE_INVALID_VERSION,
        DBE_REDIRECT_TOO_TIMES,
        DBE_ALREADY_CONNECTED,
        DBE_INVALID_LICENSE,
        DBE_SIGN_EXPIRED,
        DBE_INVALID_PWD = 10,
        /// <summary>
        /// Counts on from 10: DBE_REACH_LIMIT is 11 and DBE_DISCONNECTED is 21, just below the
        /// explicit 22 of the network group.
        /// </summary>
        DBE_REACH_LIMIT,
        DBE_DB_CONFIG,
        DBE_CLIENT_MUST_UPDATE,
        DBE_DB_MUST_UPDATE,
        DBE_DB_ACCOUNT_DISABLED,
        DBE_WARNING_TIP,
        DBE_NEED_EXTRA_AUTH,
        DBE_TIMEOUT,
        DBE_OTHER_ERROR,
        DBE_ERR_REDIRECT,
        DBE_DISCONNECTED,

        // Network layer error:
        DBE_OS_RESOURCE = 22,
        /// <summary>
        /// These take 23 to 26, running straight into DBE_NETWORK_DNS at 27; DBE_NETWORK_REFUSE
        /// ends at 30, and 31 to 39 are unused.
        /// </summary>
        DBE_NETWORK,
        DBE_INVALID_PACKET,
        DBE_FULL_OF_BUFFER,
        DBE_CMD_PROCESS,

        DBE_NETWORK_DNS = 27,
        DBE_NETWORK_UNREACH,
        DBE_NETWORK_TIMEOUT,
        DBE_NETWORK_REFUSE,

        DBE_NEED_RECONNECT_LAST = 40,

        // Command error:
        DBE_INVALID_PARAMS = 41,
        /// <summary>
        /// 42 to 49 follow the explicit 41, so DBE_CMD_BUSY is 49.
        /// </summary>
        DBE_NO_RESULT,
        DBE_COLUMN_NOT_FOUND,
        DBE_NULL_FIELD,
        DBE_OUT_OF_RANGE,
        DBE_DB_LOST,
        DBE_SQL_NOT_FOUND,

        DBE_OPERATION_ABORT,
        DBE_CMD_BUSY,

        // Data layer error:
        DEB_DATABASE = 100,
        /// <summary>
        /// Explicit 101, one past DEB_DATABASE.
        /// </summary>
        DBE_DUPLICATE_KEY = 101,
    }

    /// <summary>
    /// Plain int constants rather than an enum, so fields compare against them without casts; being
    /// const, their values are compiled into each calling assembly, which must be rebuilt if a
    /// value changes.
    /// </summary>
    public static class OrderTypeConst
    {
        public const int INIT = 0;
        //-----------前置类型-------------------------------------
        public const int SALES_TRADE = 1;              //销售
        public const int WMS_TRANSFER = 2;             //调拨
        public const int SALES_CASH = 3;                     //转现
        public const int WMS_PD = 4;                        //盘点
        public const int PROCESS = 5;                  //加工定制
        public const int PRODUCT_PROCESS = 6;                  //加工生产
        public const int SALES_REPAIR = 7;                  //售后维修
        public const int CORRECT = 8;                  //质量问题
        public const int SALES_JIT = 9; //面单库尊享代发
        /// <summary>
        /// PURCHASE is 10; the numbering leaves gaps such as 15, 17 to 19 and 28 to 29 that no name
        /// covers here.
        /// </summary>
        public const int PURCHASE = 10;
        public const int SALES_REFUND = 11;         //售后退款单
        public const int SALES_RETURN = 12;         //退货退款
        public const int SALES_JIT_RETURN = 13;      // 面单库代发退货
        public const int PURCHASE_RETURN = 14;      //退货出库单
        public const int PURCHASE_APPLY = 16;      //采购申请单
        public const int OTHER_IN = 20;     //其他入库单
        public const int OTHER_OUT = 21;    //其他出库单
        public const int WMS_PRE_STOCKIN = 22;  //采购入库单
        public const int OUTER_IN = 23;     //线下入库单
        public const int OUTER_OUT = 24;    //线下出库单
        public const int OUTER_PD = 25; // 线下商品盘点
        public const int CRM_CALL = 26;     //CRM来电
        public const int CRM_VISIT = 27;    //CRM来访
        public const int WMS_STOCKIN = 30;      //入库单
        public const int WMS_STOCKOUT = 31;     //出库单
        public const int MOVE_ORDER = 32;       //移仓单
        public const int OA_TASK = 35;      //OA任务

        public const int ACCOUNT_CHECK = 100;       //ERP对账单
    }

    public static class InvoiceServiceProvider
    {
        public const int PLATFORM_TYPE_ALI = 1; // 支付宝
        public const int PLATFORM_TYPE_JD = 2; // 京东
        public const int PLATFORM_TYPE_PDD = 3; // 拼多多
        public const int PLATFORM_TYPE_XMYP = 4; // 厦门伊票
        public const int PLATFORM_TYPE_SN = 5; // 苏宁
        /// <summary>
        /// Above the platform codes 1 to 5, the remaining providers use 201 and a block from 401 to
        /// 405.
        /// </summary>
        public const int PLATFORM_TYPE_JINREN = 201; // 金人发票
        public const int PLATFORM_TYPE_BAIWANG = 401; // 百望票据云
        public const int PLATFORM_TYPE_HANGXIN = 402; // 航信票通
        public const int PLATFORM_TYPE_BAIWANGCLOUD = 403; // 百旺票通
        public const int PLATFORM_TYPE_HANGXIN_NUONUO = 404; // 航信诺诺
        public const int PLATFORM_TYPE_XSD = 405; // 小诗蛋
    }

    public static class InvoiceOrder
    {
        /// <summary>
        /// Status codes rise in uneven steps from 4 to 110; no two statuses share a value.
        /// </summary>
        public const int STATUS_INVALID = 4; // 无效
        public const int STATUS_CANCEL = 5; // 取消
        public const int STATUS_EDIT = 10; // 编辑中
        public const int STATUS_WAIT_CHECK = 20; // 待审核
        public const int STATUS_FLUSH_RED_APPLYING = 25; // 红冲申请中
        public const int STATUS_FLUSH_RED_APPLY_FAIL = 26; // 红冲申请失败
        public const int STATUS_WAIT_COMPLETED = 35; // 完成校验 
        public const int STATUS_WAIT_TICKET = 40; // 待开票
        public const int STATUS_OFFLINE_WAIT_TICKET = 45; // 离线待开票
        public const int STATUS_WAIT_RESULT = 50; // 待发结果
        public const int STATUS_SUCCESS = 60; // 发送成功
        public const int STATUS_WAIT_INVALID = 65; // 待作废
        public const int STATUS_TICKET_FAIL = 70; // 开票失败
        public const int STATUS_RESULT_FAIL = 80; // 发送失败
        public const int STATUS_OFFLINE_RESULT_FAIL = 85; // 离线发送失败
        public const int STATUS_WAIT_UPLOAD = 90; // 待上传
        public const int STATUS_UPLOAD_FAIL = 100; // 上传失败
        public const int STATUS_UPLOAD_SUCCESS = 110; // 上传成功

        //发票种类
        public const int INVOICE_KIND_PAPER = 0;
        public const int INVOICE_KIND_ELECTRONIC = 1;
        /// <summary>
        /// Kinds (0 to 2) and types (2, 3) live in the same class as statuses, so 2 means digital
        /// electronic or normal VAT only by the field it is tested against.
        /// </summary>
        public const int INVOICE_KIND_DIGITAL_ELECTRONIC = 2; // 数电票

        //发票类型
        public const int INVOICE_TYPE_VAT_NORMAL = 2; // 增值税普通发票
        public const int INVOICE_TYPE_VAT_SPECIAL = 3; // 增值税专用发票

        //纳税人类型,默认值为1
        public const byte PAYER_BUSSINESS_TYPE_PERSON = 0; //自然人
        /// <summary>
        /// Declared as byte, unlike the int constants around them, so they assign to a byte field
        /// without a cast.
        /// </summary>
        public const byte PAYER_BUSSINESS_TYPE_ENTERPRISE = 1; //单位
    }

    public static class LogisticsServiceType
    {
        public const int SERVICE_TYPE_SALES = 1; //销售
        public const int SERVICE_TYPE_SALES_RETURN = 2; //退货
        public const int SERVICE_TYPE_SALES_EXT = 3; //自提单
        public const int SERVICE_TYPE_PURCHASE = 10; //采购
        public const int SERVICE_TYPE_JIT = 15; //代发
        public const int SERVICE_TYPE_OTHER = 127; //其他
    }

    public static class LogisticsMatchLogType
    {
        /// <summary>
        /// Log type codes 8, 22 and 27; the gaps between them are not named in this class.
        /// </summary>
        public const int LOGISTICS_TYPE_MATCH = 8;   //物流匹配记录
        public const int LOGISTICS_TYPE_POSTAGE = 22;   //物流运单号匹配规则记录
        public const int LOGISTICS_TYPE_FENXIAO_FEE = 27; //物流分销订货款
    }

}
