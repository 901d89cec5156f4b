namespace LorreZo.Model
{
    public static class Constants
    {
        public const int MILLIS_PER_MINUTE = 60000; //一分钟的毫秒数
        public const int YES = AppConst.TRUE;
        /// <summary>The inputs a new record is saved with, and the changed rows that are not deleted.</summary>
        public const string SELECTOR_INPUTS_ALL_INSERT = "[field]:not([not_update]):not([not_insert])";
        public const string SELECTOR_CHANGED_NOT_DELETED = "tr[changed]:not([deleted])";

        /// <summary>The pre-package zone type (-8, as the pre-package goods list asks the zone list for it).</summary>
        public enum FPZoneType
        {
            PreInboundZoneType = -8,
        }

        /// <summary>The serial-number type whose lines are weighed by serial number, not by entered weight.</summary>
        public enum SystemGoodsSNType
        {
            SN_TYPE_BACT = GoodsSnType.STRONG,
        }
    }

    public static class CreateMode
    {
        public const int CREATE_MODE_EDITING = 0; //编辑中
        public const int CREATE_MODE_SUBMIT = 1; //登记即提审
        public const int CREATE_MODE_CHECKED = 2; //登记即审核
    }

    public static class DeliveryTerm
    {
        /// <summary>
        /// Powers of two, so the terms may be ORed, e.g. DAP | FUTURE = 5.
        /// </summary>
        public const int DELIVERY_TERM_DAP = 1; //送货到门
        public const int DELIVERY_TERM_COD = 2; //货到付款
        public const int DELIVERY_TERM_FUTURE = 4; //次日达、预计送达等
        public const int DERLIVERY_TERM_PAID = 1; //款到发货
        public const int DELIVERY_TERM_PRECOLLECTED = 4; //挂账
    }


    public enum EmployeeRole
    {
        SALESMAN = 0,   //销售员
        CHECKER = 1,    //客服
        PRINTER = 2,    //打单员
        EXAMINER = 3,   //验货员
        PACKAGER = 4,   //打包员
        PICKER = 5, //拣货员
        CONSIGNER = 6,  //发货员
        SETTLER = 7,    //结算员
        PURCHASER = 9,  //采购
        INSPECTOR = 10, //巡检员
    }

    /// <summary>
    /// Gaps after POSTFEE_COST and PHONE_NO keep persisted numbers stable; the unnumbered members
    /// count on from the last explicit one, e.g. STOCKOUT_PRICE = 13.
    /// </summary>
    public enum FIELD_RIGHT
    {
        TOTAL_COST = 0,
        GOODS_COST,
        COMMISION_COST,
        PACKAGE_COST,
        POSTFEE_COST,
        TOTAL_PROFIT = 10,
        STOCKIN_PRICE = 12,
        STOCKOUT_PRICE,
        COST_PRICE,
        PURCHASE_PRICE,
        SALES_QUANTITY,
        ACCOUNT_BALANCE,
        COPY_SINGLE_LINE,
        PHONE_NO,
        GOODS_SUITE_RETAIL_PRICE = 25,
    }

    public enum GoodsLabel
    {
        /// <summary>
        /// Bit 16 (65536) of a label bit mask; test with a mask, since other bits may be set.
        /// </summary>
        LABEL_STALL = 1 << 16,         //是否档口款
        /// <summary>Bit 15 (0x8000): the goods are off the shelves (the refund stock-in tests goods_label with it).</summary>
        LABEL_OFF_SHELVES = 0x8000,
    }

    public enum GoodsType
    {
        SPEC = 1,
        SUITE = 2,
    }

    public static class IncomingCostType
    {
        public const int GOODS = 1;
        public const int POSTAGE = 2;
        /// <summary>
        /// 99 here, but 3 in FaIncomingCostType; do not mix the two tables.
        /// </summary>
        public const int FANXIAN = 99;
    }

    public static class FaIncomingCostType
    {
        public const int TYPE_GOODS = 1; //商品
        public const int TYPE_POSTAGE = 2; //邮费
        public const int TYPE_FANXIAN = 3; //返现
        public const int TYPE_FENXIAO_COMMISSION = 4; //分销佣金
        public const int TYPE_FENXIAO_SERVICE_FEE = 5; //分销服务费
        public const int TYPE_FENXIAO_DIFF = 6; //分销差价
    }

    //finance_detail_log表中，object_type的值
    public static class ObjectTypeConst
    {
        public const int SHOP = 1; //店铺
        public const int PROVIDER = 2;//供应商, 采购单，采购退货单
        public const int CUSTOMER = 3;//客户，销售单，销售退货单
        public const int LOGISTICS = 4;//物流
        public const int EMPLOYEE = 5;//员工
        public const int PRODUCER = 6;//加工商
    }

    //应收应付账单的current_type
    public static class CURRENT_VERIFY_TYPE
    {
        public const int PAYABLE = 2;           //应付
        public const int RECEIVABLE_CREDIT = 3; //预收
        public const int PAYABLE_CREDIT = 4;    //预付
    }

    //客户类型 customer_type
    public enum CustomerType
    {
        OFF_INFOMATION = 2, //线下批发
    }

    //客户档案精准搜索 crm_archive_accurate_search
    public enum CrmArchiveAccurateSearch
    {
        on = 1,
        off = 2,
    }

    public static class FinanceCost
    {
        public const int CURRENT_TYPE_ALL = 0;         //本期全部发生
        public const int CURRENT_TYPE_RECEIVABLE = 1;  //本期应收
        public const int CURRENT_TYPE_PAYABLE = 2;     //本期应付
        public const int CURRENT_TYPE_RECEIVED = 3;    //已收款付款
        public const int CURRENT_TYPE_PREPAID = 4;     //已预收
    }

    public enum GoodsSnType
    {
        NONE = 0,
        STRONG = 1,
        WEAK = 2,
    }

    public enum CustomAttrType
    {
        GOODS_PROP = 1,

        SPEC_PROP = 2, //商品属性

        SUITE_PROP = 3, //组合装属性

        CRM_CUSTOMER_PROP = 4, //客户属性
        CALL_CENTER_PROP = 5,  //体验中心属性

        LOGISTICS_PROP = 6, //物流公司属性
        PURCHASE_GOODS_PROP = 7, //采购订单商品
        SALES_TRADE_TYPE_PROP = 9, //销售单类型属性

        GOODS_LABEL = 10, //商品标签
        TRADE_LABEL = 12, //销售单备注
        PURCHASE_ORDER = 13, //采购单
        STOCKOUT_LABEL = 15, //销售单出库标签
        TASK_LABEL = 16, //任务标签

        STOCK_OTHER_OUT_ORDER = 17, //其他出库单
        STOCK_OTHER_IN_ORDER = 18,  //其他入库单
        TRADE_LABEL_EXT = 19,      //销售单标签
        PRE_STOCKIN_PROP = 22,      //收货通知单
        PURCHASE_RETURN_PROP = 23,  //采购退货单
        PURCHASE_RETURN_GOODS_PROP = 24,//采购退货单商品
        PICK_GROUP = 25,//分组标记
        STOCK_GOODS_SN = 26,//序列号

        /// <summary>
        /// Only negative member, for user-defined entries; validity checks must not assume a
        /// positive value.
        /// </summary>
        USER_DEFINE_STOCK = -1,  //自定义

        /// <summary>
        /// Kinds of a CRM attribute (prop_type of crm.Customer.queryCrmAttr), as the gift rule CRM
        /// condition dialog compares them; the customer attribute dialog shows 0 as an edit, 2 as
        /// a multiple choice and 3 as a date.
        /// </summary>
        NUMBER = 0,
        STRING = 1,
        OPTION = 2,
        TIME = 3,
    }

    public static class OuterInOrderStatus
    {
        public const int STATUS_CANCEL = 10; //取消
        public const int STATUS_EDIT = 20; //编辑中
        public const int STATUS_WAIT_CHECK = 30; //待审核
        public const int STATUS_WAIT_SETTLE = 40; //待结算
        public const int STATUS_COMPLETE = 50; // 已完成
    }

    public enum OPER_REASON_TYPE
    {
        NONE = 0,
        SALES_REVERT = 1,           //订单撤回
        SALES_FREEZE = 2,           //订单挂起
        SALES_CANCEL = 3,           //订单取消
        SALES_REFUND = 4,           //取消原因
        INCOMING_CALL = 5,          //售后升级原因
        REPAIR = 6,                 //维修问题
        REVISIT = 7,                //回访记录
        REPAIR_FREEZE = 8,          //维修挂起
        REPAIR_COMPLETE = 9,        //维修完成
        REPAIR_FAULT = 10,          //维修故障
        OA_TASK_CANCEL = 11,        //任务取消
        MEMBER = 13,                //会员操作
        OTHER_STOCKIN = 14,         //入库原因
        SALES_REFUND_TYPE = 15,     //退款类型
        OTHER_STOCKOUT = 16,        //出库原因
        SALES_REFUND_REVERT = 17,   //售后撤回
        REPAIR_REVERT = 18,         //维修撤回
        REPAIR_CANCEL = 19,         //维修取消
        PAY_TYPE = 20,              //支付类型
        OUTER_IN = 30,              //线下入库
        OUTER_OUT = 31,             //线下出库
        PURCHASE_REVERT = 50,       //采购撤回
        STOCKOUT_FREEZE = 100,      //单仓挂起
        HELD_RESPONSIBLE = 110,     //过错方原因
        OPERATOR_FUNCTION = 111,    //功能备注
        /// <summary>
        /// Although named NOTE, its own comment ties it to changing logistics.
        /// </summary>
        NOTE = 112,                 //修改物流
        CS_REMARK = 113,            //客服备注
        REFUND_REMARK = 114,        //售后备注
        CANCEL_FX_TRADE = 115,      // 取消分销订单备注
        CANCEL_FX_REFUND = 116,     // 取消分销售后单备注
        PRINT_REMARK = 117,         //打印备注
        REFUND_STOCKIN_VIDEO_END = 118, // 售后入库视频结束备注
        REFUND_NEW_REMARK = 119,     // 售后备注
        REFUND_DETAIL_REMARK = 120,     // 售后详情备注
        STOCKIN_PRE_ORDER_REVERT = 121,     // 收货通知单撤回
    }
}
