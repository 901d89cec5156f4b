namespace LorreZo.Model
{
    /// <summary>
    /// How goods labels are printed: 0 through BarTender's formats, other values through the
    /// program's own templates.
    /// </summary>
    public enum GoodsPrintType
    {
        BARTENDER = 0,
    }
}
