using System.Collections.Generic;
using LorreZo.Model;


namespace LorreZo.Control
{
    public static class ClipboardFormat
    {
        /// <summary>
        /// Standard Windows clipboard format number for UTF-16 text.
        /// </summary>
        public const int CF_UNICODETEXT = 13;
    }

    /// <summary>
    /// Stored numerically, so existing values must stay fixed; append new kinds at the end.
    /// </summary>
    public enum PrintTemplateType
    {
        LOCAL = 0,
        CAINIAO = 1,
        PDD = 2,
        YUNJI = 3,
        JD = 4,
        DOUYIN = 5,
        KUAISHOU = 6,
        MEITUAN = 7,
        WEIPINHUI = 8,
        SFPDF = 9,
        TXHJ = 10,
        NORVITO = 11,
        JDPDF = 12,
        NORVITO_SEQUENCE = 13,
        HUAWEI = 14,
        XIAOHONGSHU = 15,
        WXVIDEO = 16,
        DEWU = 17,
        YOUZAN = 18,
        AKC = 19,
        NORVITO_FIX_SEQUENCE = 20,
        NORVITO_PICKLIST_SEQUENCE = 21,
    }

    public struct pickWallUnfoldDetail
    {
        public int column;//格位列
        public int layer;//格位层
        public string message;
        public int num;
        public int positionId;
    }

    internal enum SalesSplitType
    {
        STOCK_LACK_SPLIT = 1,    //缺货拆分
        FAST_SPLIT = 2,    //快速拆分
        CUSTOM_SPEC_SPLIT = 3,    //自定义按明细行拆分
        CUSTOM_SUIT_SPLIT = 4, //自定义按组合装拆分
    }

    public enum FENXIAO_FLOW_STATUS : int
    {
        STATUS_EDIT = 20,
        STATUS_WAIT_CHECK = 30,
        STATUS_CHECKED = 40,
    }

    public enum FENXIAO_ROLE_TYPE : int
    {
        ROLE_NONE = 0,
        ROLE_GX = 1,
        ROLE_FX = 2,
        ROLE_FX_GX = 3,
    }

    public enum FX_RECHARGE_TYPE : int
    {
        TYPE_INVESTPREPAY = 1,
        TYPE_REBATE = 2,
        TYPE_CUT = 3,
        TYPE_ADD_CREDIT = 4,
        TYPE_SUBTRACT_CREDIT = 5,
        TYPE_FXAPPLY_INVESTPREPAY = 8,
    }

    internal enum CONTAIN_MODE : int
    {
        //显示单规格,单组合装
        SPEC = 1,

        //显示单组合装的组合装
        SUITE = 2,

        //还是显示两种
        SPEC_AND_SUITE = 3,
    }

    /// <summary>
    /// Receives the selected ids; callers may get an empty list when nothing is chosen.
    /// </summary>
    internal delegate void OnSelectGoods(List<long> ids);

    internal delegate void OnSelectJitGoods(List<long> ids);

    public enum PACKAGE_RULR_STATUS
    {
        STATUS_USE = 0,
        STATUS_EDIT,
        STATUS_STOP,
    }

    public struct WallPos
    {
        public int x;//x位置
        public int y;//y位置
    }

    public enum AuthState
    {
        AUTH_STATE_NONE = 0,
        AUTH_STATE_OK = 1,
        AUTH_STATE_EXPIRE = 2,
        AUTH_STATE_DISABLED = 3,
    }

    //注意现在有三个地方写死了，要改都改 CommonSalesOrderUpdate TradeEditDialogV2 SalesTrade
    public enum OrderType
    {
        TRADE = 0,
        STOCKOUTORDER = 1,
        HISTRADE = 2,
        HISSTOCKOUTORDER = 3,
        ASSEMBLY_PRODUCT = 9,
        SPLIT_ASSEMBLY_PRODUCT = 21,
    }

    internal enum COMMON_FLAG : int
    {
        SALES_TRADE = 1,
        GOODS = 2,
        PURCHASE = 3,
        PURCHASE_RETURN = 4,
        STOCKOUT = 5,
        CUSTOMER = 6,
        STOCK = 7,
        STOCKIN = 8,
        SALES_REFUND = 9,
        SERVICE = 10,
        PD = 11,
        PROVIDER_GOODS = 12,
        MARKETING_RESULT = 15,
        EXPIRE_DATE_TIP = 16,
        VOUCHER = 20,
        REPAIR = 21,
        REVISIT = 22,
        PLATFORM_GOODS = 23,
        ACCOUNT = 24,
        ACCOUNT_CURRENT = 30,
        SALES_PRE_RETURN = 31,
        TRANSFER_EXCEPTION = 32,
        TRANSFER = 33,
        MOVE_ORDER = 34,
        STOCK_OTHER_IN = 35,
        STOCK_OTHER_OUT = 36,
        HELD_RESPONSIBLE = 37,
        PURCHASE_SETTLE = 38,
        STOCK_OUTER_IN = 39,
        STOCK_OUTER_OUT = 40,
        EVALUATE = 41,
        FAD = 42,
        PROCESS = 43,
        REFUND_LOGISTICS = 44,
        SALES_PAYMENT = 45,
        LOGISTICS_TRACE = 46,
        /// <summary>
        /// Same value 46 as LOGISTICS_TRACE, so the two cannot be told apart from the number and a
        /// switch cannot case both.
        /// </summary>
        PROCESS_EXT = 46,
        ORDER_WARNING = 48,
        VIRTUAL_WAREHOUSE_STOCK_WARNING = 49,
        STOCKIN_PRE_ORDER = 50,
        PLATFORM_GOODS_MATCH = 51
    }

    public enum GIFT_RULR_STATUS
    {
        STATUS_USE = 0,
        STATUS_EDIT,
        STATUS_STOP,
        STATUS_SYS_STOP,
    }

    public enum OPERATOR_TYPE
    {
        /// <summary>
        /// Starts at 1, so 0 is not a valid operator and can mark an unset one.
        /// </summary>
        EQUALS = 1,
        GREAT_EQUALS,
        LESS_EQUALS,
        GREAT,
        LESS,
        BETWEEN,
        CONTAIN,
        CONTAIN_ONLY,
    }

    public enum BLIND_BOX_STATUS
    {
        STATUS_USE = 0,
        STATUS_EDIT,
        STATUS_STOP,
        STATUS_SYS_STOP,
    }

    public enum STOCK_SYNC_STRATEGY_TYPE
    {
        TYPE_NORMAL = 1,
        TYPE_FENXIAO = 4,
    }

    internal delegate void OnFlowChartSearch(int type, string search);
    internal delegate void SelectGoods(List<int> ids, int type, object warehouseId);

    internal delegate void SelectIdenticalOrders(List<string> goodsHashList);

    internal delegate void SelectTrades(List<dynamic> tradeNoList);

    /// <summary>
    /// Field order is the native layout: method id first, then start and end of the selection.
    /// </summary>
    internal struct SELECTION_PARAMS
    {
        public Htmlayout.METHOD_ID MethodID;
        public uint SelectionStart;
        public uint SelectionEnd;
    }
}
