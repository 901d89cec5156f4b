namespace LorreZo.Model
{
    /// <summary>
    /// Warehouse zone types that the pick-zone choosers ask for. The zone_type table numbers the
    /// pick zone (拣货区) 2; the pick-and-return zone and the sort wall are named by no file, so they
    /// take the first numbers after that table's.
    /// </summary>
    public enum WarehouseZoneType
    {
        PICK = 2,               //拣货区
        PICK_AND_RETURN = 7,    //拣货退货区
        SORT_WALL = 8,          //分拣墙
    }
}
