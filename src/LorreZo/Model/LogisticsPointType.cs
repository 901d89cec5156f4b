namespace LorreZo.Model
{
    /// <summary>
    /// How a logistics fee markup (提点) is applied: 1 a discount (never negative), 2 a fixed amount.
    /// </summary>
    public enum PointType
    {
        Discount = 1,       //折扣
        AmountFee = 2,      //固定金额
    }

    /// <summary>
    /// Which part of the fee a markup applies to.
    /// </summary>
    public enum PointScope
    {
        First = 1,              //首重
        Additional = 2,         //续重
        FirstAndAddition = 3,   //首重+续重金额
    }
}
