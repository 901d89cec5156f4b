namespace LorreZo.Model
{
    /// <summary>
    /// A gift rule's conditions (rule_type; type N is flag N-1 of the saved rule_type string).
    /// 4 (validity period) and 5 (shop) are the types a new rule starts with, 5, 6 and 7 the shop,
    /// logistics and warehouse types the rule preview reads, 31 the customer service remark
    /// keyword the batch editor checks; the others are the editor's own condition list.
    /// </summary>
    public enum GIFT_RULE_TYPE
    {
        SPECIFY_GOODS = 1,              //指定货品范围
        SPECIFY_GOODS_MULTIPLE = 2,     //指定货品数量倍增
        GOODS_AMOUNT = 3,               //指定货品金额
        GOODS_COUNT_MULTIPLE = 8,       //指定单品数量倍增
        SPECIFY_SPEC_MULTIPLE = 9,      //指定单品种类倍增
        LIMIT_CUSTOMER_SEND = 10,       //限制客户赠送次数
        LIMIT_PACK_SEND = 11,           //限制赠送份数
        LIMIT_CUSTOMER_SEND_PACK = 12,  //限制客户赠送份数
        GOODS_KEY_WORD = 13,            //平台货品关键字
        GOODS_TRADE_REMARK = 14,        //订单备注送赠品
        NUMBER_N_PARTS = 15,            //第N件送
        API_GOODSSPEC_PRICE = 16,       //平台货品ID优惠
        CS_REMARK_KEY_WORD = 31,        //客服备注关键字
    }

    /// <summary>How a gift rule picks from its gift lists (gift_list_seq).</summary>
    public enum GIFT_LIST_SEQ
    {
        GIFT_LIST_ONE = 0,              //赠送赠品列表1
        GIFT_LIST_TWO = 1,              //赠品列表1不足送列表2
        GIFT_LIST_RANDOM = 2,           //随机赠送列表1中的货品
        GIFT_LIST_STOCK_DOWN = 3,       //优先赠送库存多的
        GIFT_LIST_UP = 4,               //优先赠送库存少的
        GIFT_LIST_LOOP = 5,             //按列表1顺序循环赠送
        GIFT_LIST_RANDOM_NOTBOUGHT = 6, //随机赠送(排除已购买)
        MIX_GIFT_SEND = 7,              //同款送同款,混拍送低价
    }

    /// <summary>What mixed sending gives (mixed_gift_type); 0 is the goods bought.</summary>
    public enum MIXED_GIFT_TYPE
    {
        GIFT_LIST_ONE = 1,
    }

    /// <summary>
    /// What a platform goods keyword matches (api_goods_type), as the allocation rule editor
    /// numbers the same choice.
    /// </summary>
    public enum API_GOODSSPEC_WORD_TYPE
    {
        ID = 1,
        NO = 2,
        PROPERTY = 3,
    }

    /// <summary>How the specified goods amount is computed (specify_amount_cal_type).</summary>
    public enum GIFT_SPECIFY_AMOUNT_CAL_TYPE
    {
        ABSOLUTE_VALUE = 1,
    }

    /// <summary>
    /// Whether the platform goods keyword only filters (0) or also counts the packs to send
    /// (goods_word_just_condition).
    /// </summary>
    public enum GIFT_GOODS_WORD_JUST_CONDITION
    {
        GIFT = 1,
    }
}
