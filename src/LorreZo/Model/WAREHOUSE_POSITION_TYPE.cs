namespace LorreZo.Model
{
    /// <summary>
    /// The zone type that the position label setting asks the zone list for: the common (good-product)
    /// zones, 2, as the stock-spec strategy's zone list asks for them.
    /// </summary>
    public enum WAREHOUSE_POSITION_TYPE
    {
        WAREHOUSE_POSITION_TYPE_COMMON = 2,
    }
}
