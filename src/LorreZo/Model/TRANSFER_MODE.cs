namespace LorreZo.Model
{
    /// <summary>
    /// The transfer editor's plans (#sel_transfer_mode): by spec, by position and by batch detail,
    /// in the order the fast transfer numbers its own (5, 6, 7); the transfer list opens modes 5 to
    /// 10 in the fast editor and 4 and 12 in the outer one.
    /// </summary>
    public enum TRANSFER_MODE
    {
        TRANSFER_BY_SPEC = 0,
        TRANSFER_BY_POSITION = 1,
        TRANSFER_BY_BATCH = 2,
    }
}
