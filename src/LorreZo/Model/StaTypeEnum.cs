namespace LorreZo.Model
{
    /// <summary>
    /// The time basis that the sales statistics dialog sends: by pay time, by order time, or 4 by
    /// both (the dialog's own check shows the two separate date ranges for 4).
    /// </summary>
    public enum StaTypeEnum
    {
        STAT_TYPE_PAY_TIME = 1,
        STAT_TYPE_ORDER_TIME = 2,
        STAT_TYPE_ORDER_AND_PAY_TIME = 4,
    }
}
