namespace LorreZo.Model
{
    /// <summary>
    /// The match state of a JIT platform goods item (jit_match_status: 30 匹配成功).
    /// </summary>
    public enum API_GOODS_MATCH
    {
        MATCH_SUCCESS = 30,
    }

    /// <summary>
    /// What a platform goods item is matched to: nothing, or a single spec (else a suite), as the
    /// goods list's match type holds it.
    /// </summary>
    public enum API_GOODS_MATCH_TYPE
    {
        NORMAL = 0,
        SINGLE = 1,
    }

    /// <summary>
    /// The kind of stock sync template list that the template screen opens with (3: the JITX one,
    /// with its warehouse refresh).
    /// </summary>
    public enum STOCK_SYN_TYPE
    {
        TRANSFER = 3,
    }

    /// <summary>
    /// The stock kind boxes of a sync rule: 20 (刷新可售库存) sets its bit when unticked.
    /// </summary>
    public enum API_SYN_STOCK
    {
        TOTAL_STOCK = 20,
    }
}
