namespace LorreZo.Model
{
    /// <summary>Names of the ERP server calls that screens pass as constants.</summary>
    public static class ModelAction
    {
        /// <summary>The zones of a warehouse (the same call the refund stock-in binds its zone list with by name).</summary>
        public const string SETTING_WAREHOUSE_POSITION_GETZONELIST = "setting.WarehousePosition.getZoneList";
    }
}
