namespace LorreZo.Model
{
    /// <summary>
    /// District types that the district choosers ask for; the district label table's 1 (补货片区).
    /// </summary>
    public enum DistrictType
    {
        Stocking = 1,
    }
}
