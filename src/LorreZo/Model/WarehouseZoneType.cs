namespace LorreZo.Model
{
    /// <summary>
    /// Warehouse zone types that the pick-zone choosers ask for; the other pick-zone choosers
    /// (pick zone map, batch re-pick) ask the same call for these three types as 2, 3 and 6.
    /// </summary>
    public enum WarehouseZoneType
    {
        PICK = 2,               //拣货区
        PICK_AND_RETURN = 3,
        SORT_WALL = 6,
        SUPPLY = 3,             //备货区 (the zone_type label table's 3)
    }
}
