namespace LorreZo.Model
{
    /// <summary>
    /// The remark flag colours of the order-detail remark filter: red to purple as the remark_flag
    /// code-to-label table numbers them (1 red, 2 yellow, 3 green, 4 blue, 5 purple); pink, brown
    /// and black, which no screen compares with a number, follow in order.
    /// </summary>
    public enum RemarkType
    {
        RED = 1,
        YELLOW = 2,
        GREEN = 3,
        BLUE = 4,
        PURPLE = 5,
        PINK = 6,
        BROWN = 7,
        BLACK = 8,
    }
}
