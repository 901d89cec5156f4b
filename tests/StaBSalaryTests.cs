/*
 * Opens the salary strategy, reward and punishment, and salary statistics windows with canned
 * statistic answers and checks the JSON their saves send. New records go out with rec_id 0 and
 * empty or zero defaults, while edits resend the values the info call loaded. Refusals for missing
 * choices are checked as alerts right after the click that raised them.
 */
using Xunit;

// Statistic salaries (sta_salary): salary strategies with their employees and warehouse
// performance ratios, employee rewards and punishments, and the warehouse salary statistics.
public class StaBSalaryTests
{
    [Fact]
    public void SalaryStrategiesAreAddedAndEditedAndTheirEmployeesRatiosKeepFourDecimals()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'statistic.SalaryStrategy.query': [{'rec_id': 3, 'strategy_no': 'S1', 'strategy_name': '基本', 'basic_salary': '3000'}],
            'statistic.SalaryStrategy.getSalaryStrategyInfo': {'strategy_no': 'S1', 'strategy_name': '基本', 'basic_salary': '3000', 'start_time': '2026-12-01', 'end_time': '2026-12-31', 'remark': ''},
            'statistic.SalaryStrategy.queryApplyEmployee': [{'rec_id': 11, 'employee_name': 'amy', 'packager_ratio': '1.0000'}]}}"),
            "open SalaryStrategyWindow", "click #btn_chg", "click #btn_add", "set [field=strategy_name] 新策略", "set [field=basic_salary] 2500", "click #btn_save",
            "check #salary_strategy_list>tr[rec_id=\"3\"]", "click #salary_strategy_list>tr[rec_id=\"3\"]", "dblclick #salary_strategy_list>tr[rec_id=\"3\"]",
            "set [field=basic_salary] 3200", "click #btn_save", "click #btn_chg_emplyoee_ratio", "check #employee_salary_strategy_list>tr[rec_id=\"11\"]",
            "click #btn_chg_emplyoee_ratio", "set #packager_ratio 1.23456", "dump #packager_ratio", "set #packager_ratio 1.5", "click #btn_save", "click #btn_del", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_chg\nALERT 请选择修改的策略", output);
        Assert.Contains("CALL statistic.SalaryStrategy.insertOrUpdate [\"{\\\"strategy_no\\\":\\\"\\\",\\\"strategy_name\\\":\\\"\\\\u65b0\\\\u7b56\\\\u7565\\\",\\\"basic_salary\\\":2500,"
            + "\\\"start_time\\\":\\\"0000-00-00\\\",\\\"end_time\\\":\\\"0000-00-00\\\",\\\"remark\\\":\\\"\\\",\\\"rec_id\\\":0}\"]\nCLOSE SalaryStrategyEditWindow 1\nCALL statistic.SalaryStrategy.query", output);
        Assert.Contains("CALL statistic.SalaryStrategy.queryApplyEmployee [3]", output);
        Assert.Contains("CALL statistic.SalaryStrategy.getSalaryStrategyInfo [3]", output);
        Assert.Contains("\\\"basic_salary\\\":3200,\\\"start_time\\\":\\\"2026-12-01\\\",\\\"end_time\\\":\\\"2026-12-31\\\",\\\"remark\\\":\\\"\\\",\\\"rec_id\\\":3}\"]", output);
        Assert.Contains("> click #btn_chg_emplyoee_ratio\nALERT 请选择员工！", output);
        Assert.Contains("ALERT 系数最多输入四位小数", output);
        Assert.Contains("input[type=text]#packager_ratio[field=packager_ratio][changed] = 1.2346", output);
        Assert.Contains("CALL statistic.SalaryStrategy.chgEmployeeWarehouseStrategyRatioInfo [\"{\\\"packager_ratio\\\":\\\"1.5\\\",\\\"rec_ids\\\":[11]}\"]\n"
            + "CLOSE EmployeeWarehousePerformanceRatioEditWindow 1\nCALL statistic.SalaryStrategy.queryApplyEmployee [3]\nALERT 修改成功", output);
        // The final delete is refused for lack of a chosen strategy.
        Assert.Contains("> click #btn_del\nALERT 请选择删除的策略", output);
    }

    [Fact]
    public void RewardsAndPunishmentsAreAddedForChosenEmployeesEditedAndDeleted()
    {
        // The first save comes before type and amount are set; only the second is checked,
        // carrying both chosen employees [3,4]. Editing reward 8 hides the employee button and
        // sends employee_id null with the loaded values, the canned '50' going as the number 50.
        // The first delete is refused; after row 8 is checked again, [8] is sent and the list
        // re-queried.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'statistic.SalaryStrategy.queryEmployeeRewardPunish': [{'rec_id': 8, 'employee_name': 'amy', 'type': 1, 'amount': '50'}],
            'statistic.SalaryStrategy.getEmployeeRewardPunishInfo': {'employee_id': 'amy', 'type': 1, 'amount': '50', 'reward_punish_time': '2026-12-02', 'remark': '好'},
            'setting.Employee.query': [{'rec_id': 3, 'employee_no': 'E3', 'shortname': 'amy'}, {'rec_id': 4, 'employee_no': 'E4', 'shortname': 'bob'}],
            'setting.Employee.checkEmployeeIsDisabled': {'json_value': 'false'}}}"),
            "open EmployeeRewardPunishWindow", "click #btn_add", "click #btn_select_employee", "check #employee_table_detail tr[rec_id=3]", "check #employee_table_detail tr[rec_id=4]",
            "click #btn_ok", "click #btn_save", "set [field=type] 2", "set [field=amount] 20", "set [field=reward_punish_time] 2026-12-03", "click #btn_save",
            "check #reward_punish_list>tr[rec_id=\"8\"]", "click #btn_chg", "dump #btn_select_employee", "set [field=remark] 改", "click #btn_save",
            "click #btn_del", "check #reward_punish_list>tr[rec_id=\"8\"]", "click #btn_del", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL statistic.SalaryStrategy.addEmployeeRewardPunish [\"{\\\"type\\\":2,\\\"amount\\\":20,\\\"reward_punish_time\\\":\\\"2026-12-03\\\",\\\"remark\\\":\\\"\\\",\\\"rec_id\\\":0,\\\"employee_id\\\":[3,4]}\"]", output);
        Assert.Contains("button#btn_select_employee (display:none)", output);
        Assert.Contains("CALL statistic.SalaryStrategy.chgEmployeeRewardPunish [\"{\\\"type\\\":1,\\\"amount\\\":50,\\\"reward_punish_time\\\":\\\"2026-12-02\\\",\\\"remark\\\":\\\"\\\\u6539\\\",\\\"rec_id\\\":8,\\\"employee_id\\\":null}\"]", output);
        Assert.Contains("> click #btn_del\nALERT 请选择删除的奖惩", output);
        Assert.Contains("CALL statistic.SalaryStrategy.delEmployeeRewardPunish [\"[8]\"]\nCALL statistic.SalaryStrategy.queryEmployeeRewardPunish", output);
    }

    [Fact]
    public void EmployeesAddedToAChosenRewardGetThatRewardNotASalaryStrategy()
    {
        // Adding bob to checked reward 8 creates a new reward with its type, amount and date for
        // employee 4. The trailing space keeps the DoesNotContain from matching
        // addEmployeeRewardPunish.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'statistic.SalaryStrategy.queryEmployeeRewardPunish': [{'rec_id': 8, 'employee_name': 'amy', 'type': 1, 'amount': 50}],
            'statistic.SalaryStrategy.getEmployeeRewardPunishInfo': {'employee_id': 'amy', 'type': 1, 'amount': 50, 'reward_punish_time': '2026-12-02', 'remark': ''},
            'setting.Employee.query': [{'rec_id': 4, 'employee_no': 'E4', 'shortname': 'bob'}], 'setting.Employee.checkEmployeeIsDisabled': {'json_value': 'false'}}}"),
            "open EmployeeRewardPunishWindow", "check #reward_punish_list>tr[rec_id=\"8\"]", "click #btn_add_emplyoee", "check #employee_table_detail tr[rec_id=4]",
            "click #btn_ok", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.DoesNotContain("SalaryStrategy.addEmployee ", output);
        Assert.Contains("CALL statistic.SalaryStrategy.addEmployeeRewardPunish [\"{\\\"type\\\":1,\\\"amount\\\":50,\\\"reward_punish_time\\\":\\\"2026-12-02\\\",\\\"remark\\\":\\\"\\\",\\\"rec_id\\\":0,\\\"employee_id\\\":[4]}\"]", output);
    }

    [Fact]
    public void SalaryStatisticsShowEachTabsDetailForTheChosenEmployeeAndPeriod()
    {
        // The search sends only the typed start_time; choosing employee 3 and the packager tab
        // gives pick and packager detail calls with that period plus employee_id 3.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'statistic.SalaryStrategy.queryEmployeeTotalSalary': [{'rec_id': 3, 'employee_name': 'amy', 'total_salary': '3100'}]}}"),
            "open EmployeeSalaryWindow", "set [qp=start_time] 2026-12-01", "click #btn_search", "check #employee_salary_list>tr[rec_id=\"3\"]",
            "click #employee_salary_list>tr[rec_id=\"3\"]", "click #bottom_tabs>.strip>[panel=employee_packager_detail]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL statistic.SalaryStrategy.queryEmployeeTotalSalary [\"{\\\"start_time\\\":\\\"2026-12-01\\\"}\"]", output);
        Assert.Contains("CALL statistic.PerformStatistic.pickPerformDetailList [\"{\\\"start_time\\\":\\\"2026-12-01\\\",\\\"employee_id\\\":3}\"]", output);
        Assert.Contains("CALL statistic.PerformStatistic.packagerPerformDetailList [\"{\\\"start_time\\\":\\\"2026-12-01\\\",\\\"employee_id\\\":3}\"]", output);
    }
}
