namespace LorreZo.Model
{
    /// <summary>
    /// Held-responsible (追责) order states that the responsibility list changes a record to, from the
    /// states it compares with (5 新建, 8 编辑中, 10 待审核, 20 已通过); 撤销 and 完成 go outside them.
    /// </summary>
    public enum ResponsibleStatus
    {
        RESPONSIBLE_REMOVE = 0,       // 撤销
        RESPONSIBLE_INIT = 5,         // 驳回审核: back to 新建
        RESPONSIBLE_BACK_EDIT = 8,    // 返回编辑
        RESPONSIBLE_SUBMIT = 10,      // 提交: 待审核
        RESPONSIBLE_PASS = 20,        // 审核: 已通过
        RESPONSIBLE_COMPLETE = 30,    // 完成
    }
}
