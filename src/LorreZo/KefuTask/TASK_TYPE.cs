namespace LorreZo.KefuTask
{
    /// <summary>
    /// Object types of a service task (客服事项) that the trade editor opens; the shop's number is
    /// the one finance's object types (ObjectTypeConst.SHOP) give it.
    /// </summary>
    public enum TASK_TYPE
    {
        TASK_OBJECT_TYPE_SHOP = 1,
    }
}
