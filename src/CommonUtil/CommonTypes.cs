namespace CommonUtil
{
    /// <summary>
    /// The overdue-order warning's counters, as its filters send them: 0 all, the logistics rule
    /// types as its own list names them (2 pickup warning, 3 pickup abnormal, 6 update warning,
    /// 7 update abnormal, 10 sign warning, 11 sign abnormal); the consign ones go to the server as
    /// the rule type itself (a warning is a REMIND rule, an abnormal one a WARNING rule).
    /// </summary>
    public enum COMMON_ABNORMAL_TYPE
    {
        LSYC_LSYJ_WLGXYC_WLGXYJ = 0,
        FHYC_FHYJ = 0,
        FHYJ = 1,
        FHYC = 2,
        LSYJ = 2,
        LSYC = 3,
        WLGXYJ = 6,
        WLGXYC = 7,
        QSYJ = 10,
        QSYC = 11,
    }

    /// <summary>A warning rule: a reminder before the limit, or a warning once it is passed.</summary>
    public enum COMMON_RULE_TYPE
    {
        REMIND = 1,
        WARNING = 2,
    }

    /// <summary>How the hour filter reads: hours ahead of the limit, a range of hours, or hours over it.</summary>
    public enum COMMON_CHANGE_TPYE
    {
        ADVANCE = 1,
        RANGE = 2,
        OVERTIME = 3,
    }

    /// <summary>
    /// The marks an overdue order can be given: bits that the mark dialog adds up (0 clears them).
    /// </summary>
    public enum COMMON_WARNING_FLAG_TYPE
    {
        NONE = 0,
        SMS = 1,
        CONTACT_LOGISTICS = 2,
        CALL_PHONE = 4,
    }
}
