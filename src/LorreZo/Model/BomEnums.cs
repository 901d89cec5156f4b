namespace LorreZo.Model
{
    /// <summary>
    /// How the BOM list opens the BOM editor (its args["type"]): 0 creates, 1 saves the bill as
    /// itself, any other value above 0 loads the bill and saves it as a new copy.
    /// </summary>
    public enum ADD_BOM_TYPE
    {
        ADD_TYPE_ADD = 0,
        ADD_TYPE_MIDIFY = 1,
        ADD_TYPE_COPY = 2,
    }

    /// <summary>
    /// The detail kind that process.Bom.getDetail is asked for: the materials or the products.
    /// </summary>
    public enum DETAIL_TYPE
    {
        DETAIL_TYPE_MATERIAL = 0,
        DETAIL_TYPE_CMP = 1,
    }
}
