namespace LorreZo.Model
{
    // Written from the stock count list's callers: the order types it hands to the server are the
    // stock count's order type (OrderTypeConst.WMS_PD).
    public static class DBEnum
    {
        public enum HoldOrderTypeEnum { Stockpd = OrderTypeConst.WMS_PD }
        public enum NoteTypeEnum { Stockpd = OrderTypeConst.WMS_PD }
        public enum QualityOrderTypeEnum { Stockpd_Service = OrderTypeConst.WMS_PD }
        public enum TracelogOrderTypeEnum { Employee = 1 }
    }

    // Stock count states in the order the list compares them (Submited < executing < Executed).
    public enum OrderStateEnum { DRAFT = 10, UNCONFIRM = 20, QualityVerifyStock = 30, Submited = 40, Executed = 60 }

    // The list's remark option: no remark, any remark, or the typed remark.
    public enum SearchRemarkEnum { None = 0, Free = 1, Input = 2 }
}
