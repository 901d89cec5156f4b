/*
 * Carries a performance rule's id, order type, score type, employee type, goods-ladder flag and
 * status into PerformanceRuleDetailWindow; a new rule uses these defaults, with ruleId 0.
 */
namespace LorreZo.Control
{
    class PerformanceRuleDetailParams
    {
        /**
         * 策略id
         */
        public int ruleId = 0;

        /**
         * 单据类型
         */
        public int orderType = 1;

        /**
         * 采用积分方式
         */
        public int scoreType = 1;

        /**
         * 人员类型
         */
        public int employeeType = 1;

        /**
         * 是否开启货品阶梯积分策略
         */
        public bool isGoodsLadder = false;

        /**
        * 策略启用状态
        */
        public bool status = true;

    }
}
